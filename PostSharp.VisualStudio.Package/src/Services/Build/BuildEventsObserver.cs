/*
 * Relays Visual Studio solution-build start notifications to subscribers of a .NET event. Once
 * initialization completes, the auto-started service registers itself with the solution build
 * manager and keeps the returned cookie so disposal can unregister it; only the build-begin
 * callback does anything.
 */
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.Patterns.Threading;
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell.Interop;


namespace PostSharp.VisualStudio.Package.Services.Build;

[ThreadAffine]
[AutoExportService( typeof(IAsyncAutoStartService), typeof(BuildEventsObserver) ), Shared]
internal sealed class BuildEventsObserver : AsyncInitializedObject, IAsyncAutoStartService, IVsUpdateSolutionEvents
{
    /// <summary>
    /// Cookie returned by AdviseUpdateSolutionEvents; while it stays zero, Dispose skips
    /// unregistering.
    /// </summary>
    private uint _buildSolutionEventsCookie;

    [Import( new Type[0] )]
    private IVsSolutionBuildManager2 SolutionBuildManager { get; set; }

    protected override void Dispose( bool disposing )
    {
        base.Dispose( disposing );

        // Registration only happens after initialization, so an uninitialized instance has nothing
        // to unregister.
        if ( disposing && this.IsInitialized )
        {
            if ( this.SolutionBuildManager != null && this._buildSolutionEventsCookie > 0 )
            {
                this.SolutionBuildManager.UnadviseUpdateSolutionEvents( this._buildSolutionEventsCookie );
            }
        }
    }

    async Task IAsyncAutoStartService.StartServiceAsync( CancellationToken cancellationToken )
    {
        // Waits for initialization so the imported build manager is available before registering.
        await this.WhenInitializedAsync( cancellationToken );
        
        this.SolutionBuildManager.AdviseUpdateSolutionEvents( this, out this._buildSolutionEventsCookie );
    }

    public event EventHandler Began;

    int IVsUpdateSolutionEvents.UpdateSolution_Begin( ref int pfCancelUpdate )
    {
        // This is called before building a solution, project, or project selection.
        this.Began?.Invoke( this, EventArgs.Empty );

        // Returning 0 (S_OK) without touching pfCancelUpdate lets the build proceed.
        return 0;
    }

    /// <summary>
    /// The remaining callbacks only report success.
    /// </summary>
    int IVsUpdateSolutionEvents.UpdateSolution_Done( int fSucceeded, int fModified, int fCancelCommand )
    {
        return 0;
    }

    int IVsUpdateSolutionEvents.UpdateSolution_StartUpdate( ref int pfCancelUpdate )
    {
        return 0;
    }

    int IVsUpdateSolutionEvents.UpdateSolution_Cancel()
    {
        return 0;
    }

    int IVsUpdateSolutionEvents.OnActiveProjectCfgChange( IVsHierarchy pIVsHierarchy )
    {
        return 0;
    }
}
