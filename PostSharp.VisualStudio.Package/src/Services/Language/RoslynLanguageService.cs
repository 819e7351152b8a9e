/*
 * Maps Roslyn language names to language adapters and applies chains of code enhancers to the
 * Visual Studio workspace. Only C# and Visual Basic are registered. An adapter can be found from a
 * language name, a project, or a declaration; a declaration is resolved through the Roslyn project
 * whose assembly name matches its assembly. Enhancers run one after another on the workspace's
 * current solution, and each receives the previous one's output. The final solution is then
 * applied to the workspace on the main thread, and execution returns to the caller's scheduler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Abstractions;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.Services.Language;
using Microsoft.VisualStudio.LanguageServices;

namespace PostSharp.VisualStudio.Package.Services.Language
{
    [RequireAnyThread]
    [OwnExport( typeof(ILanguageService) )]
    internal class RoslynLanguageService : BaseLanguageService
    {
        /// <summary>
        /// Looks the name up directly in the adapter dictionary, so an unregistered name yields
        /// null after a trace warning.
        /// </summary>
        public override LanguageAdapter? GetLanguageAdapter( string languageName )
        {
            return this.GetLanguageAdapterForRoslynName( languageName );
        }

        [Import] private VisualStudioWorkspace? RoslynWorkspace { get; set; }

        /// <summary>
        /// Keys are the adapters' own LanguageName values, so Roslyn's Project.Language strings
        /// resolve to the C# or Visual Basic adapter, and any other language misses.
        /// </summary>
        [Child]
        private AdvisableDictionary<string, LanguageAdapter> _languageAdaptersByRoslynName { get; set; } = new()
        {
            [CSharp.CSharpLanguageAdapter.Instance.LanguageName] = CSharp.CSharpLanguageAdapter.Instance,
            [VisualBasic.VisualBasicLanguageAdapter.Instance.LanguageName] = VisualBasic.VisualBasicLanguageAdapter.Instance
        };

        /// <summary>
        /// Fixed to the C# adapter instance; it does not depend on the dictionary's contents.
        /// </summary>
        [Reference]
        public override LanguageAdapter DefaultLanguageAdapter { get; } = CSharp.CSharpLanguageAdapter.Instance;

        /// <summary>
        /// Takes the first solution project whose AssemblyName equals the full name of the
        /// declaration's assembly, then resolves from that project's Language; null when there is
        /// no solution or no project matches.
        /// </summary>
        public override LanguageAdapter? GetLanguageAdapter( DeclarationInfo declaration )
        {
            var solution = this.RoslynWorkspace.CurrentSolution;

            if ( solution == null )
            {
                TraceUtility.TraceWarning( "No current solution." );

                return null;
            }
            
            // NOTE: This is wrong and will fail when there are multiple projects with the same assembly name.
            
            if ( solution.Projects.FirstOrDefault( p => p.AssemblyName == ((DeclarationInfo) declaration.Assembly).FullName )
                is { } roslynProject )
            {
                return this.GetLanguageAdapter( roslynProject );
            }
               
            return null;
        }

        /// <summary>
        /// A null project yields null without logging, unlike an unknown language.
        /// </summary>
        public override LanguageAdapter? GetLanguageAdapter( IProjectInfo project )
        {
            if ( project == null )
            {
                return null;
            }

            return this.GetLanguageAdapterForRoslynName( project.Language );
        }

        private LanguageAdapter? GetLanguageAdapterForRoslynName( string language )
        {
            // On a miss, TryGetValue leaves adapter at its default of null, so the caller receives
            // null after the warning.
            if ( !this._languageAdaptersByRoslynName.TryGetValue( language, out var adapter ) )
            {
                TraceUtility.TraceWarning( "No adapter registered for language '{0}'.", language );
            }

            return adapter;
        }

        private LanguageAdapter? GetLanguageAdapter( Project? project )
        {
            if ( project == null )
            {
                return null;
            }

            return this.GetLanguageAdapterForRoslynName( project.Language );
        }

        public override async ValueTask ApplyCodeRewritesAsync(
            IEnumerable<ICodeEnhancer> rewriters,
            CancellationToken cancellationToken )
        {
            // Captured before any await, so that after hopping to the main thread the method can
            // return to the caller's original scheduler.
            var currentScheduler = TaskScheduler.Current;

            // CodeEnhance are supposed to chain (i.e. multiple rewriters can work on the same node).
            var solution = await this.TransformSolutionAsync( rewriters, cancellationToken ).ConfigureAwait( false );

            // Apply changes to workspace on UI threads.
            if ( solution != null )
            {
                // ReSharper disable AccessToDisposedClosure
                // ReSharper disable MethodSupportsCancellation

                // We use a lot of COM API > require STA.
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync( cancellationToken );

                // The whole chained result is applied in one call, on the main thread reached just
                // above.
                this.RoslynWorkspace.TryApplyChanges( solution );

                // Awaiting the captured scheduler moves the rest of the method off the main
                // thread, back onto the scheduler active at entry.
                await currentScheduler;

                // ReSharper restore MethodSupportsCancellation
                // ReSharper restore AccessToDisposedClosure
            }
        }

        /// <summary>
        /// Order matters because each rewriter sees the solution produced by the one before it;
        /// with an empty sequence the current solution is returned unchanged. Cast throws
        /// InvalidCastException on any element that is not an IRoslynCodeEnhancer.
        /// </summary>
        public override async ValueTask<Solution?> TransformSolutionAsync(
            IEnumerable<ICodeEnhancer> rewriters,
            CancellationToken cancellationToken )
        {
            var solution = this.RoslynWorkspace.CurrentSolution;

            if ( solution == null )
            {
                TraceUtility.TraceInformation( "Cannot add attribute, no current solution." );

                return null;
            }

            foreach ( var rewriter in rewriters.Cast<IRoslynCodeEnhancer>() )
            {
                // See whether cancellation has been requested.
                cancellationToken.ThrowIfCancellationRequested();

                solution = await rewriter.RewriteAsync( solution, cancellationToken ).ConfigureAwait( false );
            }

            return solution;
        }
    }
}
