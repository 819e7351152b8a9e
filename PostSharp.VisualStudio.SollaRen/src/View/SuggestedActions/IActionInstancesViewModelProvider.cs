using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeRefactorings;
using PostSharp.VisualStudio.SollaRen.Services.QuickAction;

namespace PostSharp.VisualStudio.SollaRen.View.SuggestedActions
{
    /// <summary>
    /// Gives the action instances that the light bulb offers at a location.
    /// </summary>
    public interface IActionInstancesViewModelProvider
    {
        /// <returns>Null when no context can be built for the location.</returns>
        ValueTask<IEnumerable<IQuickActionInstance>?> GetQuickActionInstancesAsync(
            CodeRefactoringContext refactoringContext,
            SemanticModel semanticModel,
            SyntaxNode syntaxRoot,
            Location refactoringLocation,
            CancellationToken cancellationToken );
    }
}
