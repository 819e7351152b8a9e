/*
 * Bridges quick actions into the Roslyn refactoring menu for C# and Visual Basic documents. When
 * the editor asks for refactorings at a span, the provider checks that its imported services are
 * ready and smart tags are enabled, then resolves the semantic model and syntax root. It asks the
 * action provider for quick-action instances at that location and registers each one wrapped as a
 * code action. The wrapper handles preview and apply differently: preview derives a changed
 * solution from the action's code rewriters, while apply runs the action itself. A per-wrapper
 * async-local flag tells the operations override which of the two calls reached it.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeActions;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Microsoft.CodeAnalysis.CodeRefactorings;
using PostSharp.Patterns.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Language.Intellisense;
using System.Threading;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Services.Language;
using PostSharp.VisualStudio.SollaRen.Services;
using PostSharp.VisualStudio.SollaRen.Services.QuickAction;
using PostSharp.Patterns.Model;
using Microsoft.VisualStudio.Shell;

namespace PostSharp.VisualStudio.SollaRen.View.SuggestedActions
{
    [ExportCodeRefactoringProvider("PostSharp", new[] { "C#", "Visual Basic" })]
    [Immutable]
    sealed class PostSharpCodeRefactoringProvider : CodeRefactoringProvider
    {
        private readonly ImportedServices _services = new ImportedServices();

        static PostSharpCodeRefactoringProvider()
        {
            // Runs once, before the first instance is created or any static member is used, so the
            // module is set up before Roslyn calls the provider.
            SollaRenModule.EnsureInitialized();
        }

        public override async Task ComputeRefactoringsAsync( CodeRefactoringContext refactoringContext )
        {
            
            // If imports are not yet satisfied, the provider offers nothing instead of waiting for
            // them.
            if (_services.IsInitialized && this._services.EditorOptions.ShowSmartTags)
            {
                var cancellationToken = refactoringContext.CancellationToken;

                var semanticModel = await refactoringContext.Document.GetSemanticModelAsync( cancellationToken );
                if ( semanticModel != null)
                {
                    var tree = await refactoringContext.Document.GetSyntaxRootAsync( cancellationToken );

                    // Only a span that maps to an existing node gets actions; the location passed
                    // on is built from that same span.
                    if ( tree?.FindNode( refactoringContext.Span ) != null )
                    {
                        var location = tree.SyntaxTree.GetLocation( refactoringContext.Span );
                        var actions = await _services.ActionInstancesViewModelProvider.GetQuickActionInstancesAsync( refactoringContext, semanticModel, tree, location, cancellationToken );

                        if (actions != null)
                        {
                            foreach (var action in actions)
                            {
                                // The document goes into the wrapper so it can return the
                                // unchanged solution when no rewrite is available.
                                refactoringContext.RegisterRefactoring(new CodeActionWrapper(action, refactoringContext.Document));
                            }
                        } 
                    }

                }
              
            }
        }

        [Immutable]
        private sealed class CodeActionWrapper : CodeAction
        {
            [Reference]
            private readonly Document _document;

            [Reference]
            private readonly AsyncLocal<bool> _inPreview = new AsyncLocal<bool>();

            [Reference]
            private readonly IQuickActionInstance _action;

            public CodeActionWrapper( IQuickActionInstance action, Document document )
            {
                this._action = action;
                this._document = document;
            }

            [Import]
            private AsyncRef<ILanguageService> LanguageService { get; set; }

            public override string Title
            {
                get
                {
                    // An action that opens a dialog gets an ellipsis, so a caption "X" is shown as
                    // "X...".
                    if ( !this._action.HasDialog )
                    {
                        return this._action.Caption;
                    }
                    else
                    {
                        return this._action.Caption + "...";
                    }
                }
            }

            protected override async Task<Solution> GetChangedSolutionAsync( CancellationToken cancellationToken )
            {

                // The unchanged solution at the end is returned when the action is not
                // previewable, reports no preview support, or yields zero rewriters, so the
                // preview shows no difference.
                if ( this._action is IPreviewableQuickActionInstance previewableQuickActionInstance && await previewableQuickActionInstance.IsPreviewSupportedAsync() )
                {
                    var rewriters = await previewableQuickActionInstance.GetCodeRewritersAsync( cancellationToken );
                    if (rewriters.Count > 0)
                    {
                        var languageService = await this.LanguageService.GetValueAsync( cancellationToken );
                        return await languageService.TransformSolutionAsync( rewriters, cancellationToken );
                    }
                }
                
                var document = _document;

                return document.Project.Solution;
            }

            protected override Task<IEnumerable<CodeActionOperation>> ComputePreviewOperationsAsync(CancellationToken cancellationToken)
            {
                try
                {
                    this._inPreview.Value = true;

                    return base.ComputePreviewOperationsAsync( cancellationToken );
                }
                finally
                {
                    this._inPreview.Value = false;
                }
            }

            protected override Task<IEnumerable<CodeActionOperation>> ComputeOperationsAsync( CancellationToken cancellationToken )
            {
                // The flag separates preview from apply. During preview the base path produces a
                // solution diff. Otherwise a single Operation is returned, so applying runs the
                // action's own logic, which may include a dialog, and not a solution diff.
                if ( _inPreview.Value )
                {
                    return base.ComputeOperationsAsync( cancellationToken );
                }
                else
                {
                    return Task.FromResult<IEnumerable<CodeActionOperation>>( new CodeActionOperation[] { new Operation( _action ) } );
                }
            }

            [Immutable]
            private sealed class Operation : CodeActionOperation
            {
                [Reference]
                private readonly IQuickActionInstance _viewModel;

                public Operation( IQuickActionInstance viewModel )
                {
                    this._viewModel = viewModel;
                }

                public override void Apply(Workspace workspace, CancellationToken cancellationToken)
                {
                    // Apply is synchronous, so the asynchronous invocation is run to completion
                    // through the joinable task factory, which lets it use the main thread while
                    // the caller blocks.
                    ThreadHelper.JoinableTaskFactory.Run(() => _viewModel.InvokeAsync(cancellationToken));
                }
            }
        }

        #region Imports

        // IsInitialized stays false until both imports are provided, and the provider checks it
        // before reading either property.
        private class ImportedServices : AsyncInitializedObject
        {
            [Import]
            public IActionInstancesViewModelProvider ActionInstancesViewModelProvider { get; private set; }

            [Import]
            public PostSharp.VisualStudio.Abstractions.Options.IEditorOptions EditorOptions { get; private set; }
        }
        #endregion Imports
    }
}
