/*
 * Keeps one warning info bar in step with the set of workspace projects that reference a Metalama
 * version the current Visual Studio cannot support. At start it waits for initialization,
 * subscribes to project-change events, scans every project in the final workspace's current
 * solution, and then refreshes the bar. Each later change re-checks only that one project. It then
 * adds or removes the project in a shared dictionary keyed by project id and refreshes the bar
 * again.
 */
using Microsoft.CodeAnalysis;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Model.InfoBars;
using PostSharp.VisualStudio.Abstractions.Services;
using PostSharp.VisualStudio.Abstractions.Services.ProjectSystem;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Metalama.InfoBars;

[AutoExportService( typeof(IAsyncAutoStartService) ), Shared]
internal partial class UnsupportedMetalamaVersionInfoBarService : AsyncInitializedObject, IAsyncAutoStartService
{
    /// <summary>
    /// Both ShowInfoBarAsync and CloseInfoBars use this category, so closing affects only the bars
    /// this service shows.
    /// </summary>
    private static readonly Guid _infoBarCategory = new Guid( "c83ff813-3865-4d2e-8bdb-9dd64157cc40" );
    /// <summary>
    /// Maps project id to display name. The set is non-empty exactly when the warning should be
    /// visible.
    /// </summary>
    private readonly ConcurrentDictionary<ProjectId, string> _unsupportedProjects = new();

    /// <summary>
    /// Null until StartServiceAsync obtains the final workspace. OnProjectChanged ignores events
    /// that arrive before then.
    /// </summary>
    private Workspace? _workspace;

    [Import]
    private MetalamaServiceProvider MetalamaServiceProvider { get; set; } = null!;

    [Import]
    private WorkspaceProvider WorkspaceProvider { get; set; } = null!;

    [Import]
    private IInfoBarService InfoBarService { get; set; } = null!;

    public async Task StartServiceAsync( CancellationToken cancellationToken )
    {
        await this.WhenInitializedAsync( cancellationToken );

        // Events raised before the workspace is assigned are dropped by the null check in
        // OnProjectChanged. The full scan that follows still sees the solution's current projects.
        this.MetalamaServiceProvider.ProjectChanged += this.OnProjectChanged;

        this._workspace = await this.WorkspaceProvider.GetFinalWorkspaceAsync( cancellationToken );

        foreach ( var project in this._workspace.CurrentSolution.Projects )
        {
            if ( this.MetalamaServiceProvider.IsUnsupportedMetalamaProject( project ) )
            {
                this.AddUnsupportedProject( project );
            }
        }

        this.ShowOrHideInfoBar();
    }

    private void OnProjectChanged( ProjectId projectId )
    {
        if ( this._workspace == null )
        {
            return;
        }

        var updatedProject = this._workspace.CurrentSolution.GetProject( projectId );
        if ( updatedProject == null )
        {
            return;
        }

        if ( this.MetalamaServiceProvider.IsUnsupportedMetalamaProject( updatedProject ) )
        {
            this.AddUnsupportedProject( updatedProject );
        }
        else
        {
            // The project is now supported, so it is dropped from the set. Removing an id that is
            // not there does nothing.
            this._unsupportedProjects.TryRemove( projectId, out _ );
        }

        this.ShowOrHideInfoBar();
    }

    private void AddUnsupportedProject( Project project )
    {
        // TryAdd leaves an existing entry unchanged, so a project keeps the name it was first
        // recorded with.
        this._unsupportedProjects.TryAdd( project.Id, project.Name );
    }

    [Dispatched]
    private void ShowOrHideInfoBar()
    {
        if ( !this._unsupportedProjects.IsEmpty )
        {
            // Equal names are merged, and sorting keeps the message order stable across refreshes.
            var unsupportedProjects = this._unsupportedProjects.Values.Distinct().OrderBy( x => x ).ToList();

            string displayedProjectNames;
            // For example, 8 names show the first five followed by "and 3 more"; 5 or fewer names
            // are all listed.
            if ( unsupportedProjects.Count > 5 )
            {
                var first3 = unsupportedProjects.Take( 5 );
                var remaining = unsupportedProjects.Count - 5;
                displayedProjectNames = $"{string.Join( ", ", first3 )}, and {remaining} more";
            }
            else
            {
                displayedProjectNames = string.Join( ", ", unsupportedProjects );
            }

            this.InfoBarService.ShowInfoBarAsync(
                $"The following projects reference a version of Metalama that is not supported by the current Visual Studio version: {displayedProjectNames}. Please update these projects to a new Metalama version.",
                _infoBarCategory,
                InfoBarIcon.Warning,
                PostSharp.Settings.ApplicationClosingCancellation.Token );
        }
        else
        {
            // Once the set is empty, closing by category removes the warning.
            this.InfoBarService.CloseInfoBars( _infoBarCategory );
        }
    }
}
