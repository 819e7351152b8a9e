/*
 * Exposes the workspace's go-to-definition navigation through an asynchronous service interface,
 * although the work itself runs synchronously.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.VisualStudio.LanguageServices;
using PostSharp.VisualStudio.Abstractions.Services;

namespace PostSharp.VisualStudio.Package.VS16_0
{
    class VisualStudioWorkspaceService : IVisualStudioWorkspaceService
    {
        public Task<bool> TryGoToDefinitionAsync(
            VisualStudioWorkspace workspace,
            ISymbol symbol,
            Project project,
            CancellationToken cancellationToken)
        {
            // Navigation finishes on the caller's thread, so the returned task is already
            // complete.
            return Task.FromResult(workspace.TryGoToDefinition(symbol, project, cancellationToken));
        }
    }
}
