/*
 * Hands out the IDE's Roslyn workspace once it is not the miscellaneous-files one. After the base
 * class assigns the imported component model, InitializeAsync polls once a second until the
 * workspace is final, then stores it for callers of the parameterless GetFinalWorkspaceAsync.
 */
using Microsoft.CodeAnalysis;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.LanguageServices;
using Microsoft.VisualStudio.Threading;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Abstractions.Services.ProjectSystem;

[OwnExport]
public class WorkspaceProvider : AsyncInitializedObject
{
    /// <summary>
    /// Only InitializeAsync completes this.
    /// </summary>
    private readonly TaskCompletionSource<Workspace> _tcs = new();

    [ImportService( typeof(SComponentModel) )]
    private IComponentModel ComponentModel { get; set; }

    /// <summary>
    /// Completes the workspace task once the IDE's workspace is final.
    /// </summary>
    protected override async Task InitializeAsync( CancellationToken cancellationToken )
    {
        await base.InitializeAsync( cancellationToken );

        this._tcs.TrySetResult( await this.GetFinalWorkspaceAsync( () => this.ComponentModel.GetService<VisualStudioWorkspace>(), cancellationToken ) );
    }

    private static bool IsFinal([NotNullWhen(true)] Workspace? workspace)
    {
        // Matched by type name, so null or the miscellaneous-files workspace keeps the loop going.
        return workspace != null && workspace.GetType().Name != "MiscellaneousFilesWorkspace";
    }

    public async ValueTask<Workspace> GetFinalWorkspaceAsync(Func<Workspace> func, CancellationToken cancellationToken = default)
    {
        // Ends only when func returns a final workspace, or when Task.Delay throws on
        // cancellation.
        while (true)
        {
            var workspace = func();
            if (IsFinal(workspace))
            {
                return workspace;
            }

            // We'll give it a chance to be initialized.
            await Task.Delay(1000, cancellationToken);
        }
    }

    /// <summary>
    /// Cancelling the token ends only this wait, not the stored task.
    /// </summary>
    public Task<Workspace> GetFinalWorkspaceAsync(CancellationToken cancellationToken = default) => _tcs.Task.WithCancellation(cancellationToken);
}
