/*
 * Exposes Visual Studio's go-to-definition navigation through IVisualStudioWorkspaceService by
 * passing each request straight to the VisualStudioWorkspace the caller supplies.
 */
using System.ComponentModel.Composition;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.VisualStudio.LanguageServices;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Services;
using PostSharp.VisualStudio.VS17_0;
using Task = System.Threading.Tasks.Task;

namespace PostSharp.VisualStudio.VS17_0
{
    [OwnExport( typeof(IVisualStudioWorkspaceService) )]
    class VisualStudioWorkspaceService : IVisualStudioWorkspaceService
    {
        public Task<bool> TryGoToDefinitionAsync( VisualStudioWorkspace workspace, ISymbol symbol, Project project,
                                                  CancellationToken cancellationToken )
        {
            // Returns the workspace's own task, so its bool result and its cancellation behaviour
            // reach the caller unchanged; the service keeps no state between calls.
            return workspace.TryGoToDefinitionAsync( symbol, project, cancellationToken );
        }
    }
}
