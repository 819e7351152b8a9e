/*
 * Watches one project by passing load requests on to the build output loader it is given.
 * Subscriptions to the Dirty event are ignored, so the event is never raised, and Refresh and
 * Dispose do nothing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.Services;

namespace PostSharp.VisualStudio.Metalama.Facade;

internal class MetalamaProjectWatcher : IProjectWatcher
{
    private readonly IProjectTargetInfo _projectInfo;
    private readonly IBuildOutputLoader _buildOutputLoader;

    public MetalamaProjectWatcher( IProjectTargetInfo projectInfo, IBuildOutputLoader buildOutputLoader )
    {
        this._projectInfo = projectInfo;
        this._buildOutputLoader = buildOutputLoader;
    }

    public event EventHandler? Dirty
    {
        add { }
        remove { }
    }

    /// <summary>
    /// The project info and cancellation token are passed on unchanged, and the loader's own task
    /// is returned.
    /// </summary>
    public Task LoadAsync( CancellationToken cancellationToken )
        => this._buildOutputLoader.LoadAsync( this._projectInfo, cancellationToken );

    public void Refresh() { }

    public void Dispose() { }
}
