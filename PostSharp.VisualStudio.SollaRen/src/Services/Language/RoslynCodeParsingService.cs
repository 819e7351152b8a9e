/*
 * Finds which declarations in Roslyn documents have PostSharp aspects, using the current PostSharp
 * solution's aspect database, for two editor features: the enhanced code elements of an open text
 * view and the CodeLens data for one declaration. Both paths first resolve the solution and the
 * project target from WorkspaceInfo, then get syntax and semantic models, and stop early with an
 * empty collection or null when a piece is unavailable. Enhanced elements come from a
 * language-specific syntax walker that feeds a builder. CodeLens data comes from a recursive
 * symbol walk that merges in the references of accessors and backing fields. Changed fires once at
 * initialization and again on every solution update, so consumers can query again.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using Microsoft.CodeAnalysis.VisualBasic;
using Microsoft.VisualStudio.Language.CodeLens;
using Microsoft.VisualStudio.Language.CodeLens.Remoting;
using Microsoft.VisualStudio.Text.Editor;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Abstractions.Services.Language;
using PostSharp.VisualStudio.SollaRen.DataSources;
using PostSharp.VisualStudio.SollaRen.Model.Aspects;
using PostSharp.VisualStudio.SollaRen.Model.CodeLens;

namespace PostSharp.VisualStudio.SollaRen.Services.Language
{
    using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
    using PostSharp.VisualStudio.Abstractions.Services.ProjectSystem;
    using static SymbolExtensions;

    [Immutable]
    [OwnExport( typeof(ICodeParsingService) )]
    internal class RoslynCodeParsingService : AsyncInitializedObject,
                                              ICodeParsingService
    {
        /// <summary>
        /// Set by the import mechanism; the null! initializers only satisfy nullability, so these
        /// must be imported before any method runs.
        /// </summary>
        [Import]
        private IWorkspaceInfo WorkspaceInfo { get; set; } = null!;

        [Import]
        private WorkspaceProvider WorkspaceProvider { get; set; } = null!;

        [Import]
        private ILanguageService LanguageService { get; set; } = null!;

        /// <summary>
        /// 1024 * 1024 = 1,048,576 characters; a snapshot of 2,000,000 characters is skipped and
        /// yields an empty collection instead of a scan.
        /// </summary>
        private const int _bufferLengthLimit = 1024 * 1024; // Buffer length (i.e. number of characters).

        protected override Task InitializeAsync(CancellationToken cancellationToken)
        {
            // Raised at once so that listeners attached before initialization finished refresh
            // against the now-available services.
            this.Changed?.Invoke(this, EventArgs.Empty);
            // Every later solution update raises Changed again; the handler stays subscribed for
            // the life of the object.
            this.WorkspaceInfo.SolutionUpdated += (_, _) => this.Changed?.Invoke(this, EventArgs.Empty);

            return Task.CompletedTask;
        }

        public async Task<ICollection<EnhancedCodeElement>?> GetEnhancedCodeElementsAsync(
            IWpfTextView view,
            CancellationToken cancellationToken)
        {
            TraceUtility.TraceInformation("Scanning enhanced code elements.");

            // With no text buffer the snapshot is null, the length pattern below does not match,
            // and execution continues.
            var snapshot = view.TextBuffer?.CurrentSnapshot;
            if (snapshot is { Length: > _bufferLengthLimit })
            {
                TraceUtility.TraceInformation("Buffer is too large: {0} characters",
                        view.TextBuffer.CurrentSnapshot.Length);

                return Array.Empty<EnhancedCodeElement>();
            }

            // Takes the Roslyn document for the buffer in its current context, including edits
            // that are not yet saved.
            var document = view.TextBuffer.CurrentSnapshot.GetOpenDocumentInCurrentContextWithChanges();
            if (document == null)
            {
                TraceUtility.TraceInformation("Document not available.");
                return Array.Empty<EnhancedCodeElement>();
            }

            var solution = this.WorkspaceInfo.Solution;
            if (solution == null)
            {
                TraceUtility.TraceInformation("PostSharp solution invalidated.");
                // A missing solution or project target returns null, whereas a missing document,
                // semantic model or syntax tree returns an empty collection.
                return default;
            }

            // Maps the Roslyn project of the document to the PostSharp project target whose aspect
            // references are searched.
            var activeProjectTarget = solution.GetProjectTarget( document.Project.Id );

            if (activeProjectTarget == null)
            {
                TraceUtility.TraceInformation("No active project target.");
                return default;
            }

            var semanticModel = await document.GetSemanticModelAsync(cancellationToken);
            if (semanticModel == null)
            {
                TraceUtility.TraceInformation("Semantic model not available.");
                return Array.Empty<EnhancedCodeElement>();
            }

            var syntaxTree = await document.GetSyntaxTreeAsync(cancellationToken);
            if (syntaxTree == null)
            {
                TraceUtility.TraceInformation("Syntax tree not available.");
                return Array.Empty<EnhancedCodeElement>();
            }

            // The stopwatch times only the synchronous scan, not the awaited model loading above.
            var stopwatch = Stopwatch.StartNew();
            var enhancedCodeElements = this.GetEnhancedCodeElements( solution.AspectDb(), syntaxTree, semanticModel.Compilation, activeProjectTarget.Id!, cancellationToken );
            stopwatch.Stop();

            TraceUtility.TraceInformation("Enhanced code elements scan finished ({0})", stopwatch.Elapsed);

            return enhancedCodeElements;
        }

        /// <summary>
        /// Looks up references by the symbol's declaration name for the given project target, then
        /// appends the references of related symbols found by recursion. Results are concatenated
        /// as-is, so the same reference can appear more than once.
        /// </summary>
        private async Task<IList<IAspectReference>> GetAspectReferencesAsync( ISolutionInfo solution, IProjectTargetInfo activeProjectTarget, ISymbol symbol )
        {
            var symbolName = symbol.GetDeclarationInfoName();

            var aspectReferences = solution.AspectDb().FindAspectReferences( activeProjectTarget.Id!, symbolName! )
                                   .ToList();

            switch ( symbol )
            {
                // Union with members.
                case INamedTypeSymbol type:
                    foreach ( var member in type.GetMembers() )
                    {
                        switch ( member.Kind )
                        {
                            case SymbolKind.Field:
                                // Backing fields are left out of the type-level union; they are
                                // gathered only when their property is queried, in the property
                                // case below.
                                if ( !DeclarationParser.IsBackingFieldName( member.Name ) )
                                {
                                    aspectReferences.AddRange( await this.GetAspectReferencesAsync( solution, activeProjectTarget, member ) );
                                }

                                break;

                            // Each event member recurses, which in turn adds the references of its
                            // accessors.
                            case SymbolKind.Event:
                                aspectReferences.AddRange( await this.GetAspectReferencesAsync( solution, activeProjectTarget, member ) );

                                break;
                        }
                    }

                    break;

                // Union with aspects bound to backing members.
                case IEventSymbol @event:
                    aspectReferences.AddRange( await this.GetAspectReferencesAsync( solution, activeProjectTarget, @event.AddMethod! ) );
                    aspectReferences.AddRange( await this.GetAspectReferencesAsync( solution, activeProjectTarget, @event.RemoveMethod! ) );
                    aspectReferences.AddRange( await this.GetAspectReferencesAsync( solution, activeProjectTarget, @event.RaiseMethod! ) );

                    break;

                // Union with aspects bound to backing members.
                case IPropertySymbol property:
                    aspectReferences.AddRange( await this.GetAspectReferencesAsync( solution, activeProjectTarget, property.GetMethod! ) );
                    aspectReferences.AddRange( await this.GetAspectReferencesAsync( solution, activeProjectTarget, property.SetMethod! ) );
                    // Finds the fields of the containing type whose automatic-property name equals
                    // this property's name, queries them concurrently with Task.WhenAll, and
                    // flattens the per-field lists into one.
                    aspectReferences.AddRange(
                        (await Task.WhenAll( property.ContainingType.GetMembers()
                                                     .OfType<IFieldSymbol>()
                                                     .Where( f => DeclarationParser.GetAutomaticPropertyName( f.Name ) == property.Name )
                                                     .Select( f => this.GetAspectReferencesAsync( solution, activeProjectTarget, f ) ) ))
                        .SelectMany( r => r ) );

                    break;
            }

            return aspectReferences;
        }

        public async Task<CodeLensDataPointInfo?> GetCodeLensDataPointInfoAsync( CodeLensDescriptor descriptor, CodeLensDescriptorContext descriptorContext, CancellationToken cancellationToken )
        {
            var solution = this.WorkspaceInfo.Solution;
            if (solution == null)
            {
                TraceUtility.TraceInformation("PostSharp solution invalidated.");
                return default;
            }

            // The project id is rebuilt from the GUID string stored in the descriptor context
            // under "RoslynProjectIdGuid"; the document id below is built the same way, within
            // that project.
            var roslynProjectId = ProjectId.CreateFromSerialized( new Guid( (string) descriptorContext.Properties["RoslynProjectIdGuid"] ) );
            

            // Get the project target
            var activeProjectTarget = solution.GetProjectTarget( roslynProjectId );

            if (activeProjectTarget == null)
            {
                TraceUtility.TraceInformation("No active project target.");
                return default;
            }



                        // Returns null rather than waiting when the workspace provider has not
                        // been initialized yet.
                        if ( !this.WorkspaceProvider.IsInitialized )
            {
                TraceUtility.TraceInformation( "Workspace provider not yet initialized." );

                return null;
            }

            var workspace = await this.WorkspaceProvider.GetFinalWorkspaceAsync(cancellationToken);

            var documentId = DocumentId.CreateFromSerialized( roslynProjectId, new Guid( (string) descriptorContext.Properties["RoslynDocumentIdGuid"] ) );
            // The document is looked up in the workspace's current solution, not among the open
            // editor buffers.
            var document = workspace.CurrentSolution.GetDocument( documentId );

            if (document == null)
            {
                TraceUtility.TraceInformation("GetDataPoint: returning null because we cannot find '"
                                              + descriptor.FilePath + "' among open documents.");
                return null;
            }

            // Get the syntax root
            var syntaxRoot = await document.GetSyntaxRootAsync(cancellationToken);

            if (syntaxRoot == null)
            {
                TraceUtility.TraceInformation("GetDataPoint: returning null we cannot find the syntax root.");
                return null;
            }

            // ApplicableSpan is assumed present and is copied into a Roslyn TextSpan with the same
            // start and length.
            var span = new TextSpan(
                descriptorContext.ApplicableSpan!.Value.Start,
                descriptorContext.ApplicableSpan.Value.Length);

            var fullSpan = syntaxRoot.FullSpan;
            // Guards FindNode against spans outside the tree: a span starting at 120 with length
            // 10 fails against a root whose full span ends at 100.
            if (!fullSpan.Contains(span))
            {
                TraceUtility.TraceInformation("The span is out of range.");
                return null;
            }

            // When several nodes share this span, the outermost one is returned, so the
            // declaration node is preferred over an inner node with the same extent.
            var node = syntaxRoot.FindNode(span, getInnermostNodeForTie: false);

            var semanticModel = await document.GetSemanticModelAsync(cancellationToken);
            if (semanticModel == null)
            {
                TraceUtility.TraceInformation("GetDataPoint: returning null we cannot get the semantic model.");
                return null;
            }

            // GetDeclaredSymbol yields null when the node found is not a declaration, which ends
            // the lookup.
            var symbol = semanticModel.GetDeclaredSymbol(node);
            if (symbol == null)
            {
                TraceUtility.TraceInformation("GetDataPoint: returning null we cannot get the symbol.");
                return null;
            }

            // True when the type, or any type it is nested in, implements an interface whose full
            // name is PostSharp.Aspects.IAspect.
            bool HasAspectInterface(INamedTypeSymbol namedType)
            {
                return namedType.AllInterfaces.Any(i => i.GetFullName() == "PostSharp.Aspects.IAspect")
                       || (namedType.ContainingType != null && HasAspectInterface(namedType.ContainingType));
            }

            // Because && binds tighter than ||, either an aspect type itself or a member of an
            // aspect type matches. Such symbols get info with the first argument true and no
            // references.
            if (symbol is INamedTypeSymbol namedTypeSymbol && HasAspectInterface(namedTypeSymbol)
                || symbol.ContainingType != null && HasAspectInterface(symbol.ContainingType))
            {
                return new CodeLensDataPointInfo(true, null, null, null);
            }

            var aspectReferences =
                await this.GetAspectReferencesAsync( solution, activeProjectTarget, symbol );

            // References are split by runtime type into join points and annotations; any other
            // kind of reference is not passed on. The language adapter is chosen from the syntax
            // root's language.
            var dataPointInfo = new CodeLensDataPointInfo(
                false,
                aspectReferences.OfType<JoinPointInfo>(),
                aspectReferences.OfType<AnnotationInfo>(),
                this.LanguageService.GetLanguageAdapter(syntaxRoot.Language));

            return dataPointInfo;
        }

        public event EventHandler? Changed;

        /// <summary>
        /// Synchronous scan of one syntax tree, with references supplied by the given finder; the
        /// async entry point above calls it with the solution's aspect database.
        /// </summary>
        public ICollection<EnhancedCodeElement>? GetEnhancedCodeElements(
            IFindAspectReferences aspectReferencesFinder,
            SyntaxTree syntaxTree,
            Compilation compilation,
            PsProjectTargetId activeProject,
            CancellationToken cancellationToken)
        {
            var syntaxRoot = syntaxTree.GetRoot(cancellationToken);
            // The semantic model comes from the compilation rather than a document, so the tree
            // must belong to that compilation.
            var semanticModel = compilation.GetSemanticModel(syntaxTree);

            // The builder collects what the walker reports and is the only source of the returned
            // collection.
            var codeElementsBuilder = new RoslynEnhancedCodeElementsBuilder(aspectReferencesFinder, activeProject);
            
#pragma warning disable CA1062
            // Dispatches on Roslyn's language name; any other language matches no case, so no
            // walker runs and Build is called on a builder that received nothing.
            switch (syntaxTree.GetRoot().Language)
#pragma warning restore CA1062
            {
                case "C#":
                    new CSharpEnhancedCodeElementsSyntaxWalker(
                            semanticModel,
                            codeElementsBuilder,
                            cancellationToken)
                        .Visit(syntaxRoot);
                    break;
                
                case "Visual Basic":
                    new VisualBasicEnhancedCodeElementsSyntaxWalker(
                            semanticModel,
                            codeElementsBuilder,
                            cancellationToken)
                        .Visit(syntaxRoot);
                    break;
            }

            // Build turns what the walker reported into the returned collection.
            return codeElementsBuilder.Build();
        }
    }
}
