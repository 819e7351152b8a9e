/*
 * Keeps an in-memory model of the open solution (PsSolutionInfo) in step with the project maps,
 * the per-target watchers and the build output loaders. Each refresh request sets a flag and
 * restarts or forces a quiet-period timer; its tick runs at most one refresh at a time, which
 * rebuilds the project and target lists from the maps and then refreshes and loads every target's
 * watcher while the timer is paused. A second, one-second timer merges bursts of loader
 * queue-empty events into a single solution-updated notification, deferred while IsRefreshing is
 * true. Solution open, changing, changed and closed events arrive through the listener interface,
 * and a changing event holds the refresh timer paused until the matching changed event.
 * StartServiceAsync must run first: it creates the solution and both timers, and _isInitialized
 * gates most other paths.
 */
using Metalama.Backstage.Diagnostics;
using Microsoft.CodeAnalysis;
using Microsoft.VisualStudio.Shell;
using PostSharp.Patterns.Caching;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.Settings.Profiling;
using PostSharp.Settings.Utilities;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.Options;
using PostSharp.VisualStudio.Abstractions.Services;
using PostSharp.VisualStudio.Abstractions.Services.AspectFramework;
using PostSharp.VisualStudio.Abstractions.Services.Build;
using PostSharp.VisualStudio.Abstractions.Services.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.Threading;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Project = Microsoft.CodeAnalysis.Project;
using Task = System.Threading.Tasks.Task;

#pragma warning disable VSTHRD101 // Avoid unsupported async delegates

namespace PostSharp.VisualStudio.Package.Services.ProjectSystem;

/// <summary>
/// Maintain the <see cref="PsSolutionInfo"/>.
/// </summary>
[NotifyPropertyChanged]
[Synchronized]
[AutoExportService( typeof(IAsyncAutoStartService), typeof(IProjectMapChangedEventsListener), typeof(ISolutionSourceIncomingEventsListener) ), Shared]
internal sealed class SolutionSource
    : AsyncInitializedObject, IAsyncAutoStartService, IProjectMapChangedEventsListener, ISolutionSourceIncomingEventsListener
{
    /// <summary>
    /// Shared by both quiet-period timers created in StartServiceAsync.
    /// </summary>
    [Reference]    
    private readonly ILogger _logger = Metalama.Backstage.Diagnostics.TracingExtensions.GetLoggerFactory( Metalama.Backstage.Extensibility.BackstageServiceFactory.ServiceProvider ).GetLogger( nameof(SolutionSource) );

    /// <summary>
    /// Null until StartServiceAsync creates it, which is why later code dereferences it with the
    /// null-forgiving operator.
    /// </summary>
    private PsSolutionInfo? _solution;

    [Child]
    private QuietPeriodTimer? _quietPeriodTimer;

    /// <summary>
    /// Maps each incoming refresh-pause cookie to the pause it took on _quietPeriodTimer. A
    /// repeated OnSolutionChanging with the same cookie therefore pauses only once, and
    /// OnSolutionChanged can release exactly the pause that belongs to it.
    /// </summary>
    [Child( ItemsRelationship = RelationshipKind.Reference )]
    private AdvisableDictionary<SolutionRefreshPauseCookie, QuietPeriodTimer.PauseCookie>? _quietPeriodTimerPauseCookies;

    [Child]
    private QuietPeriodTimer? _changedEventTimer;

    /// <summary>
    /// Set only at the end of StartServiceAsync; until then Refresh, RefreshImplAsync,
    /// OnSolutionChanging and OnSolutionClosedAsync skip their work.
    /// </summary>
    private bool _isInitialized;
    /// <summary>
    /// Set by every Refresh call, cleared at the start of a refresh run, and set back if that run
    /// hits an ObjectDisposedException.
    /// </summary>
    private bool _isRefreshNeeded;
    /// <summary>
    /// Starts false, so IsRefreshing reads true until a refresh run or a loader event finds every
    /// loader queue empty.
    /// </summary>
    private bool _isRefreshQueueEmpty;
    /// <summary>
    /// Guards RefreshAndProfileAsync so a timer tick that arrives during a running refresh is only
    /// logged.
    /// </summary>
    private bool _isRefreshing;
    /// <summary>
    /// Records a solution-updated notification that was deferred because a refresh was running;
    /// OnPropertyChanged sends it once IsRefreshing turns false.
    /// </summary>
    private bool _raiseSolutionUpdatedAfterRefresh;


    [IgnoreAutoChangeNotification]
    [Import]
    private IProjectMapSource? Maps { get; set; }

    [IgnoreAutoChangeNotification]
    [Import]
    private IWorkspaceEventListener? PublishingService { get; set; }

    [IgnoreAutoChangeNotification]
    [Import]
    private IAdvancedOptions? AdvancedOptions { get; set; }

    [IgnoreAutoChangeNotification]
    [Import( Required = false )]
    [Reference]
    private IReadOnlyList<IAspectFramework>? AspectFrameworks { get; set; }


    /// <summary>
    /// Several aspect frameworks can share one loader, so Distinct makes sure each loader is
    /// subscribed, unloaded and cleaned up only once.
    /// </summary>
    [IgnoreAutoChangeNotification]
    private IEnumerable<IBuildOutputLoader> BuildOutputLoaders => this.AspectFrameworks.Select( f => f.BuildOutputLoader ).Distinct();

    /// <summary>
    /// Gets a value indicating whether the solution source initialization or a solution refresh is in progress.
    /// </summary>
    public bool IsRefreshing =>
        !_isInitialized
        || _isRefreshNeeded
        || !_isRefreshQueueEmpty
        || _quietPeriodTimer!.IsPaused
        || _changedEventTimer!.IsPending;

    /// <summary>
    /// Gets a textual explanation of what the solution source is doing.
    /// </summary>
    public string? RefreshingReason
    {
        // The checks follow the same conditions as IsRefreshing, so this returns null exactly when
        // IsRefreshing is false; when several conditions hold, the first one in this order
        // supplies the text.
        get
        {
            if ( !_isInitialized )
            {
                return "Initialization in progress.";
            }
            else if ( _isRefreshNeeded )
            {
                return "Project data need to be refreshed.";
            }
            else if ( !_isRefreshQueueEmpty || _quietPeriodTimer!.IsPaused )
            {
                return "Project data is being refreshed.";
            }
            else if ( _changedEventTimer!.IsPending )
            {
                return "Waiting to see if more changes come.";
            }
            else
            {
                return null;
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    async Task IAsyncAutoStartService.StartServiceAsync( CancellationToken cancellationToken )
    {
        TraceUtility.TraceInformation( "Initializing the SolutionSource." );
        // Completes the base object's initialization before the imported services below are used.
        await this.WhenInitializedAsync( cancellationToken );

        this._solution = new PsSolutionInfo();

        // Hands the freshly created, empty solution to the publishing side before any refresh
        // fills it.
        this.PublishingService.OnWorkspaceInitialized( this._solution );

        // Initialize the timer.
        this._quietPeriodTimer = new QuietPeriodTimer( TimeSpan.FromSeconds( this.AdvancedOptions.DelayAfterSymbolFileChanged ), this._logger );
        // A tick comes only after the configured delay passes with no further Restart, so bursts
        // of refresh requests end in one refresh run.
        this._quietPeriodTimer.Tick += this.OnTimerTick;
        this._quietPeriodTimerPauseCookies = new();

        // Coalesces the changes that come in a burst into one OnSolutionUpdated notification.
        this._changedEventTimer = new QuietPeriodTimer( TimeSpan.FromSeconds( 1 ), this._logger );
        this._changedEventTimer.Tick += this.OnChangedDelayed;
        // Keeps the refresh timer's delay in line with the option while the service runs.
        this.AdvancedOptions.Changed += this.OnOptionsChanged;

        // Subscribe to IActor events.
        foreach ( IBuildOutputLoader buildOutputLoader in this.BuildOutputLoaders )
        {
            // Each loader reports when its queue drains; OnActorQueueEmpty then checks all of them
            // together.
            buildOutputLoader.QueueEmpty += this.OnActorQueueEmpty;
        }

        // Set only after both timers and all subscriptions exist, because IsRefreshing and Refresh
        // dereference the timers once this flag is true.
        this._isInitialized = true;

        // Schedules the first refresh through the timer, so it runs after the quiet period rather
        // than inline.
        this.Refresh();
    }


    /// <summary>
    /// Only schedules a refresh; several map changes within the delay lead to one refresh run.
    /// </summary>
    void IProjectMapChangedEventsListener.OnProjectMapChanged()
    {
        this.Refresh();
    }

    private void OnProjectDirty( object? sender, EventArgs e )
    {
        this.Refresh();
    }

    private void OnTimerTick( object? sender, EventArgs args )
    {
        // Not awaited; overlapping ticks are turned away by the _isRefreshing check in
        // RefreshAndProfileAsync.
        _ = this.RefreshAndProfileAsync();
    }

    private void OnOptionsChanged( object? sender, EventArgs e )
    {
        // Changes only the delay; a countdown already under way is left to the timer.
        this._quietPeriodTimer!.Delay = TimeSpan.FromSeconds( this.AdvancedOptions.DelayAfterSymbolFileChanged );
    }

    private void OnChangedDelayed( object? sender, EventArgs e )
    {
        // While a refresh runs, the notification is deferred rather than dropped.
        if ( this.IsRefreshing )
        {
            // The PublishingService.OnSolutionUpdated() hide notification from other event raised while the solution is refreshed, 
            // but this doesn't protect us from nested refresh.
            this._raiseSolutionUpdatedAfterRefresh = true;
        }
        else
        {
            this.PublishingService.OnSolutionUpdated();
        }
    }

    private void OnActorQueueEmpty( object? sender, EventArgs e )
    {
        // One loader draining is not enough: with two loaders where only the first has drained,
        // nothing is restarted until the second one also fires.
        if ( this.BuildOutputLoaders.All( x => x.IsQueueEmpty ) )
        {
            this._isRefreshQueueEmpty = true;

            TraceUtility.TraceInformation( "Actor queue empty: UI refresh required." );
            // Restarting rather than notifying directly means several queue-empty events within
            // one second give one OnSolutionUpdated call through OnChangedDelayed.
            this._changedEventTimer!.Restart();
        }
    }

    /// <summary>
    /// Forwards the change to subscribers, then sends any deferred solution-updated notification
    /// and mirrors the refreshing state to the publishing service.
    /// </summary>
    private void OnPropertyChanged( string propertyName )
    {
        this.PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( propertyName ) );

        // Sends the deferred notification at most once: the flag is cleared before the call, and
        // the notification is sent only when IsRefreshing has actually become false.
        if ( propertyName == nameof(this.IsRefreshing) && this._raiseSolutionUpdatedAfterRefresh && !this.IsRefreshing )
        {
            this._raiseSolutionUpdatedAfterRefresh = false;
            this.PublishingService!.OnSolutionUpdated();
        }

        if ( propertyName is nameof(this.IsRefreshing) or nameof(this.RefreshingReason) )
        {
            // RefreshingReason depends on the same state as IsRefreshing, so both values are
            // pushed together whenever either one changes.
            this.PublishingService!.SetRefreshing( this.IsRefreshing, this.RefreshingReason );
        }
    }

    /// <summary>
    /// Runs one refresh pass: project list synchronization followed by a watcher refresh and load
    /// for every target. It returns early if the service is not yet initialized or no refresh was
    /// requested.
    /// </summary>
    [Profile]
    private async ValueTask RefreshImplAsync()
    {
        try
        {
            if ( !this._isInitialized )
            {
                TraceUtility.TraceInformation( "RefreshImpl: not fully initialized." );
                return;
            }

            if ( !this._isRefreshNeeded )
            {
                TraceUtility.TraceInformation( "RefreshImpl: not needed." );
                return;
            }

            TraceUtility.TraceInformation( "RefreshImplAsync: Start." );

            // Cleared before loading, so a Refresh call that comes in during loading sets it again
            // and the tick that follows the pause refreshes once more.
            this._isRefreshNeeded = false;

            // While paused, IsRefreshing stays true through IsPaused, and ticks from the timer do
            // not start another run.
            using ( this._quietPeriodTimer!.Pause() )
            {
                await this.SynchronizeProjectListAsync();

                // Update the symbol files of the projects.
                // This can be done independently for every file.

                foreach ( var target in this._solution!.ProjectTargets )
                {
                    // Every watcher is refreshed before any load starts; the loads then run at the
                    // same time.
                    target.Watcher.Refresh();
                }

                List<Task> tasks = [];

                foreach ( var target in this._solution!.ProjectTargets )
                {
                    tasks.Add( target.Watcher.LoadAsync( ApplicationClosingCancellation.Token ) );
                }

                // Completes only when every target has loaded. Of the exceptions that can surface
                // here, only ObjectDisposedException is caught below.
                await Task.WhenAll( tasks );
            }

            TraceUtility.TraceInformation( "RefreshImplAsync: done." );

            // Recomputed after loading, since the loads may have queued work on the loaders.
            this._isRefreshQueueEmpty = this.BuildOutputLoaders.All( x => x.IsQueueEmpty );
        }
        catch ( ObjectDisposedException e )
        {
            // The pass did not finish, so the request flag is restored and the next Refresh or
            // tick runs the whole pass again.
            this._isRefreshNeeded = true;
            TraceUtility.TraceInformation( "RefreshImplAsync: {0}.", e );
        }
    }

    /// <summary>
    /// Compares every complete project map with the current solution model. It rebuilds projects
    /// whose file, DTE project, timestamp or target set differ, adds missing targets, and then
    /// removes any target or project not seen in this pass.
    /// </summary>
    private async Task SynchronizeProjectListAsync()
    {
        TraceUtility.TraceInformation( "Synchronizing project list." );

        var changesCount = 0;

        try
        {
            // Ids collected while walking the maps; after the loop, anything in the solution that
            // is not in these sets is removed.
            HashSet<PsProjectTargetId> projectTargetsInSolution = new();
            HashSet<PsProjectId> projectsInSolution = new();

            // This code updates the existing solution.

            // Finds the most specific aspect framework that fits the given project.
            IAspectFramework GetAspectFramework( Project roslynProject )
                => this.AspectFrameworks
                    .Where( f => f.IsProjectSupported( roslynProject ) )
                    .OrderBy( f => f.Ordinal )
                    .LastOrDefault()
                ?? NullAspectFramework.Instance;

            // Creates the target model; if creation returns null, nothing is registered and false
            // is returned. On success the target is added to the project's own lists and to the
            // solution's lists, keyed by its Roslyn id in both places.
            async ValueTask<bool> AddNewProjectAsync( PsProjectInfo projectInfo, Project roslynProject, string? targetFramework = null )
            {
                TraceUtility.TraceInformation( "Detected new project: {0}.", projectInfo.Name ?? "null" );

                IAspectFramework aspectFramework = GetAspectFramework( roslynProject );

                PsProjectTargetInfo? projectTargetInfo =
                    await PsProjectTargetInfo.CreateAsync(
                        projectInfo,
                        roslynProject.Id,
                        roslynProject.Solution,
                        aspectFramework,
                        targetFramework );

                if ( projectTargetInfo == null )
                {
                    // Project creation failed for some reason.
                    return false;
                }

                // A dirty watcher calls Refresh; RemoveProjectTarget detaches this handler again
                // before disposing the watcher.
                projectTargetInfo.Watcher.Dirty += this.OnProjectDirty;

                projectInfo.Targets.Add( projectTargetInfo );
                projectInfo.TargetsByRoslynId.Add( projectTargetInfo );

                this._solution!.ProjectTargets.Add( projectTargetInfo );
                // Set is used here while the project-level index uses Add.
                this._solution!.ProjectTargetsByRoslynId.Set( projectTargetInfo );

                return true;
            }

            // Reverses AddNewProjectAsync: detaches and disposes the watcher, asks each loader to
            // unload the target, and drops it from the project and solution collections.
            void RemoveProjectTarget( PsProjectTargetInfo projectTargetInfo )
            {
                TraceUtility.TraceInformation( "Removed project target: {0}.", projectTargetInfo.Name );
                projectTargetInfo.Watcher.Dirty -= this.OnProjectDirty;
                projectTargetInfo.Watcher.Dispose();

                foreach ( var loader in this.BuildOutputLoaders )
                {
                    // The unload is started and not awaited, so removal continues while loaders
                    // finish in the background.
                    _ = loader.UnloadAsync( projectTargetInfo );
                }

                projectTargetInfo.Project.Targets.Remove( projectTargetInfo );
                projectTargetInfo.Project.TargetsByRoslynId.RemoveValue( projectTargetInfo );
                this._solution!.ProjectTargets.Remove( projectTargetInfo );
                this._solution!.ProjectTargetsByRoslynId.RemoveValue( projectTargetInfo );
            }

            // Removes every target of the project first, then the project entry itself, keyed by
            // its id.
            void RemoveProject( PsProjectInfo projectInfo )
            {
                foreach ( var projectTargetInfo in projectInfo.Targets )
                {
                    RemoveProjectTarget( projectTargetInfo );
                }

                this._solution!.Projects.RemoveKey( projectInfo.Id );
            }

            // This code detects dead and new projects and updates the existing solution.
            foreach ( var projectMap in this.Maps!.GetAll() )
            {
                // A map without DTE data or without any Roslyn project is skipped; its project is
                // then not marked as seen and gets removed after the loop.
                if ( projectMap.DteProjectInfo == null || projectMap.RoslynProjects.Count == 0 )
                {
                    TraceUtility.TraceInformation( "Project map for project '{0}' is incomplete.",
                                                   projectMap.DteProjectInfo?.Name ?? projectMap.RoslynProjects.FirstOrDefault().Value?.Name ?? "<unknown>" );

                    continue;
                }

                // Search the existing project.

                PsProjectInfo? projectInfo = this._solution!.Projects[projectMap.DteProjectInfo.Id];

                // The target id joins the project id with the target framework, which is null for
                // a single-target project. An existing target is only marked as seen; a new one is
                // counted as a change and is marked only if its creation succeeds.
                async Task AddProjectTargetAsync( Project roslynProject, string? targetFramework = null )
                {
                    PsProjectTargetId projectTargetId = new( projectInfo!.Id, targetFramework );

                    if ( !this._solution!.ProjectTargets.Contains( projectTargetId ) )
                    {
                        changesCount++;

                        if ( !await AddNewProjectAsync( projectInfo, roslynProject, targetFramework ) )
                        {
                            return;
                        }
                    }

                    projectTargetsInSolution.Add( projectTargetId );
                }

                // Cross-check whether it has been deleted, or the project type has changed.
                if ( projectInfo != null )
                {
                    // The path comparison ignores case, so a project whose path differs only in
                    // letter case is kept.
                    bool projectFileChanged = string.Compare( projectInfo.FilePath, projectMap.Path, StringComparison.OrdinalIgnoreCase ) != 0;
                    bool projectChanged = !ReferenceEquals( projectInfo.DteProject, projectMap.DteProjectInfo.DteProject );
                    // Any difference between the file's current write time and the time stored on
                    // the project model forces a rebuild.
                    bool projectFileTimestampChanged = File.GetLastWriteTime( projectInfo.FilePath ) != projectInfo.FileTime;
                    // Matching counts are not enough, so the loop below also checks that every
                    // existing target's Roslyn id is still present in the map.
                    bool targetsChanged = projectInfo.Targets.Count != projectMap.RoslynProjects.Count;

                    if ( !targetsChanged )
                    {
                        foreach ( var target in projectInfo.Targets )
                        {
                            if ( !projectMap.RoslynProjects.TryGetValue( target.RoslynProjectId, out _ ) )
                            {
                                targetsChanged = true;

                                break;
                            }
                        }
                    }

                    // Any single difference discards the whole project model; the code below then
                    // recreates it and its targets from the map.
                    if ( projectFileChanged
                         || projectChanged
                         || projectFileTimestampChanged
                         || targetsChanged )
                    {
                        // Delete the whole project info.
                        foreach ( var target in projectInfo.Targets )
                        {
                            RemoveProjectTarget( target );
                        }

                        RemoveProject( projectInfo );
                        projectInfo = null;
                    }
                }

                if ( projectInfo == null )
                {
                    // Create a project.
                    Project roslynProject = projectMap.RoslynProjects.Values.First();

                    IAspectFramework aspectFramework = GetAspectFramework( roslynProject );

                    // The last argument tells the factory whether the map holds exactly one Roslyn
                    // project.
                    projectInfo = await PsProjectInfoFactory.CreateAsync(
                                      projectMap.DteProjectInfo,
                                      roslynProject,
                                      this._solution,
                                      aspectFramework,
                                      projectMap.RoslynProjects.Count == 1 );

                    if ( projectInfo == null )
                    {
                        continue;
                    }

                    this._solution.Projects.Add( projectInfo );
                    // Invalidates cached data tied to the new project model.
                    await CachingServices.Invalidation.InvalidateAsync( projectInfo );
                }

                // Marked as seen even when some of its targets are later skipped, so the project
                // itself survives the removal sweep.
                projectsInSolution.Add( projectInfo.Id );

                // Update the targets of this project.
                if ( projectInfo.IsMultiTargeting )
                {
                    // Note that if the project is multi-targeting, then each Roslyn project has a non-null TargetFramework.

                    var roslynProjects = projectMap.RoslynProjects.Values.ToImmutableArray();

                    foreach ( var roslynProject in roslynProjects )
                    {
                        // The framework comes from the Roslyn project's name, for example
                        // "MyLib(net8.0)" gives "net8.0"; a name without that suffix is logged as
                        // an error and skipped.
                        var targetFramework = ExtractTargetFramework( roslynProject );

                        if ( targetFramework == null )
                        {
                            TraceUtility.TraceError( "Cannot determine target framework for project \"{0}\"", roslynProject.Name );
                            continue;
                        }

                        await AddProjectTargetAsync( roslynProject, targetFramework );
                    }
                }
                else
                {
                    // If the project is not multi-targeting, it must have exactly one target and hence, one Roslyn project. The Roslyn project
                    // may be a logical project, in which case the file path and PsProjectListKey will be based on the logical project name and not
                    // the actual path of the project file.

                    if ( projectMap.RoslynProjects.Count != 1 )
                    {
                        // The project is still marked as seen, but none of its targets are added
                        // or marked in this pass.
                        TraceUtility.TraceError( "Project {0} should have exactly one target, but has {1}.", projectInfo.Name, projectMap.RoslynProjects.Count );

                        continue;
                    }

                    await AddProjectTargetAsync( projectMap.RoslynProjects.Values.Single() );
                }
            }

            // Sweep: every target not confirmed during this pass is unregistered and counted as a
            // change.
            foreach ( var id in this._solution!.ProjectTargets )
            {
                if ( !projectTargetsInSolution.Contains( id.Id ) )
                {
                    changesCount++;

                    RemoveProjectTarget( id );
                }
            }

            // Sweep for projects whose map disappeared or was incomplete in this pass.
            foreach ( var id in this._solution.Projects )
            {
                if ( !projectsInSolution.Contains( id.Id ) )
                {
                    RemoveProject( id );
                }
            }

            // Runs after the project and target lists are final.
            this._solution.RefreshAspectDatabases();
        }
        finally
        {
            TraceUtility.TraceInformation( "Synchronizing project list: done. {0} change(s) done.", changesCount );
        }
    }

    /// <summary>
    /// Releases the timer and the solution data.
    /// </summary>
    protected override void Dispose( bool disposing )
    {
        // Disposes the refresh timer and the solution model after the base disposal; both may be
        // null if StartServiceAsync never ran.
        base.Dispose( disposing );

        this._quietPeriodTimer?.Dispose();

        this._solution?.Dispose();
    }

    /// <summary>
    /// Reads a trailing parenthesized suffix from the project name. For "MyLib(net8.0)" (length 13)
    /// the '(' is at index 5, so Substring(6, 13 - 5 - 2) returns "net8.0". A name that does not
    /// end in ')', or whose last '(' is at index 0 or missing, returns null.
    /// </summary>
    internal static string? ExtractTargetFramework( Project project )
    {
        if ( project.Name.EndsWith( ")" ) )
        {
            int index = project.Name.LastIndexOf( '(' );

            if ( index > 0 )
            {
                return project.Name.Substring( index + 1, project.Name.Length - index - 2 );
            }
        }

        return null;
    }

    /// <summary>
    /// Blocks the caller until the service's initialization completes or the application starts
    /// closing.
    /// </summary>
    void ISolutionSourceIncomingEventsListener.ActivateAndWait()
        => ThreadHelper.JoinableTaskFactory.Run( () => this.WhenInitializedAsync( ApplicationClosingCancellation.Token ) );

    void ISolutionSourceIncomingEventsListener.OnSolutionOpened( bool reset )
    {
        if ( reset )
        {
            // Clears the existing model only when the caller asks for a reset; otherwise the
            // refresh reconciles what is already there.
            this._solution!.Reset();
        }

        this.PublishingService!.OnSolutionOpening();

        // Bypasses the quiet period so the opened solution is loaded at once.
        this.Refresh( now: true );
    }

    void ISolutionSourceIncomingEventsListener.OnSolutionChanging( SolutionRefreshPauseCookie solutionRefreshPauseCookie )
    {
        // Before initialization no pause is taken, so the matching OnSolutionChanged finds no
        // cookie and goes straight to the requested refresh mode.
        if ( this._isInitialized && !this._quietPeriodTimerPauseCookies!.ContainsKey( solutionRefreshPauseCookie ) )
        {
            // Workspace is initialized and pause request not yet processed.
            var pauseCookie = this._quietPeriodTimer!.Pause();
            this._quietPeriodTimerPauseCookies!.Add( solutionRefreshPauseCookie, pauseCookie );
        }
    }

    void ISolutionSourceIncomingEventsListener.OnSolutionChanged( SolutionRefreshPauseCookie solutionRefreshPauseCookie, SolutionRefreshMode solutionRefreshMode )
    {
        if ( this._quietPeriodTimerPauseCookies!.TryGetValue( solutionRefreshPauseCookie, out var pauseCookie ) )
        {
            // Ends this cookie's pause; the refresh timer resumes only when all of its pauses have
            // ended.
            pauseCookie.Dispose();
            this._quietPeriodTimerPauseCookies!.Remove( solutionRefreshPauseCookie );
        }

        switch ( solutionRefreshMode )
        {
            case SolutionRefreshMode.RefreshNow:
                // Forces an immediate tick.
                this.Refresh( now: true );

                break;

            case SolutionRefreshMode.WaitForDelay:
                // Restarts the quiet period, so further changes within the delay push the refresh
                // back again.
                this.Refresh( now: false );

                break;

            case SolutionRefreshMode.None:
                break;

            default:
                // Any mode value not listed above raises an exception.
                throw new ArgumentOutOfRangeException( nameof(solutionRefreshMode), solutionRefreshMode, message: "Unknown solution refresh mode." );
        }
    }

    /// <summary>
    /// Unloads every target from every loader and waits for all of them, then resets the maps and
    /// the model, invalidates caches, schedules a refresh and notifies listeners before each loader
    /// cleans up.
    /// </summary>
    [NotEventHandler]
    private async Task OnSolutionClosedAsync()
    {
        if ( !this._isInitialized )
        {
            return;
        }

        List<Task> tasks = [];

        foreach ( var projectTarget in this._solution!.ProjectTargets )
        {
            foreach ( var loader in this.BuildOutputLoaders )
            {
                tasks.Add( loader.UnloadAsync( projectTarget ) );
            }
        }

        // The resets below run only after every unload has finished.
        await Task.WhenAll( tasks );

        this.Maps!.Reset();
        this._solution.Reset();

        // We need to wait for caching invalidation otherwise UI controllers may be datacontexted with disposed data.
        await CachingServices.Invalidation.InvalidateAsync( this._solution );

        // Marks a refresh as needed so the emptied model is reconciled against the reset maps on
        // the next tick.
        this.Refresh();
        this.PublishingService!.OnSolutionUpdated();

        foreach ( var loader in this.BuildOutputLoaders )
        {
            // Each loader's cleanup is awaited in turn, not in parallel.
            await loader.CleanUpAsync();
        }
    }

    void ISolutionSourceIncomingEventsListener.OnSolutionClosed()
    {
        // Blocks the caller until the whole close sequence has finished.
        ThreadHelper.JoinableTaskFactory.Run( this.OnSolutionClosedAsync );
    }

    /// <summary>
    /// Records that a refresh is needed and, once initialized, either forces the timer to tick now
    /// or restarts its quiet period; before initialization only the flag is set, and the Refresh
    /// call at the end of StartServiceAsync picks it up.
    /// </summary>
    private void Refresh( bool now = false )
    {
        this._isRefreshNeeded = true;

        if ( this._isInitialized )
        {
            if ( now )
            {
                this._quietPeriodTimer.ForceNow();
            }
            else
            {
                this._quietPeriodTimer.Restart();
            }
        }
    }

    [MainThread]
    private async Task RefreshAndProfileAsync()
    {
        // A tick that arrives during a running refresh is only logged. Any change it stood for is
        // still flagged in _isRefreshNeeded and is handled by the tick after the running pass ends
        // its pause.
        if ( this._isRefreshing )
        {
            TraceUtility.TraceInformation( "RefreshAndProfileAsync: Solution refresh attempted while another refresh is still in progress." );
        }
        else
        {
            try
            {
                this._isRefreshing = true;

                await this.RefreshImplAsync();

                TraceUtility.TraceInformation( $"Performance data after solution refresh:\n{ProfileAttribute.CollectedData}" );
                // Clears the collected profiling data so the next log line covers only the next
                // refresh.
                ProfileAttribute.CollectedData.Clear();
            }
            finally
            {
                this._isRefreshing = false;
            }
        }
    }
}
