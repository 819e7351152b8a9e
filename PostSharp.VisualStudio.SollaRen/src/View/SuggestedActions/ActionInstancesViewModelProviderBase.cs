/*
 * Turns a Roslyn refactoring request into quick-action instances. Both dependencies are imported
 * as async references and awaited only when needed. The context factory builds a RoslynContext
 * from the document, semantic model, syntax root and location, and only if that succeeds is the
 * quick-action provider resolved and asked for instances.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeRefactorings;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.SollaRen.Services;
using PostSharp.VisualStudio.SollaRen.Services.QuickAction;

namespace PostSharp.VisualStudio.SollaRen.View.SuggestedActions
{
    [Immutable]
    internal abstract class ActionInstancesViewModelProviderBase :
        IActionInstancesViewModelProvider 
    {
        [Import]
        private AsyncRef<RoslynContextFactory> ContextFactory { get; set; }

        [Import]
        private AsyncRef<QuickActionProvider> QuickActionProvider { get; set; }

        /// <summary>
        /// Returns null, not an empty sequence, when no context can be built, so callers must check
        /// for null before enumerating.
        /// </summary>
        public virtual async ValueTask<IEnumerable<IQuickActionInstance>?> GetQuickActionInstancesAsync(
            CodeRefactoringContext refactoringContext, SemanticModel semanticModel, SyntaxNode syntaxRoot,
            Location refactoringLocation, CancellationToken cancellationToken )
        {
            RoslynContextFactory contextFactory = await this.ContextFactory.GetValueAsync( cancellationToken );

            RoslynContext? contexts = contextFactory.Create(
                refactoringContext.Document,
                semanticModel, syntaxRoot,
                refactoringLocation,
                null, cancellationToken );

            if ( contexts != null )
            {
                // This is resolved only after a context exists, so a request that yields no
                // context never waits on the quick-action provider.
                QuickActionProvider quickActionProvider = await this.QuickActionProvider.GetValueAsync( cancellationToken );
                return await quickActionProvider.GetActionInstancesViewModelAsync( contexts, cancellationToken );
            }

            return null;
        }
    }
}
