/*
 * Turns Visual Studio solution, project-load, build, update-solution and configuration-change
 * events into solution lifecycle notifications (opened, changing, changed, closed) and per-project
 * change and removal notifications, and sends them to two imported listeners. StartServiceAsync
 * first obtains package ownership. A Secondary owner only activates the solution listener and
 * returns without subscribing to anything. Any other status advises the native solution and
 * update-solution events, hooks the DTE solution and build events, and pushes every current
 * project. Each begin/end pair of an operation passes the same static pause cookie to its
 * "changing" and "changed" calls. Most notifications are queued through
 * BackgroundTaskHelper.Execute; project-changed calls are made directly on the calling thread.
 */
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.Settings.Utilities;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Services.Build;
using PostSharp.VisualStudio.Abstractions.Utils;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Package.Services.ProjectSystem
{
    /// <summary>
    /// Implements both IVsSolutionEvents and IVsSolutionEvents2 explicitly, so each shared handler
    /// name exists twice and the two copies react differently; check both regions before changing
    /// one.
    /// </summary>
    [ThreadAffine]
    [AutoExportService( typeof(IAsyncAutoStartService) ), Shared]
    internal sealed class SolutionWatcher : AsyncInitializedObject, IThreadAffineService, IAsyncAutoStartService,
        IVsSolutionEvents2, IVsSolutionEvents, IVsSolutionLoadEvents, IVsUpdateSolutionEvents4
    {
        /// <summary>
        /// Receives project-changed notifications directly and project-removed notifications
        /// through a background task.
        /// </summary>
        [Import]
        private IDteProjectEventsListener DteProjectEvents { get; set; }

        /// <summary>
        /// Receives the solution-level notifications, and its ActivateAndWait is awaited-style
        /// blocking call made by StartServiceAsync for Secondary and Primary owners.
        /// </summary>
        [Import]
        private ISolutionSourceIncomingEventsListener SolutionSourceIncomingEvents { get; set; }

        [Import]
        private IVsSolution VsSolution { get; set; }

        [Import]
        private IVsSolutionBuildManager5 SolutionBuildManager { get; set; }

        [Import]
        private DTE2 Dte { get; set; }

        /// <summary>
        /// Held in a field so the handlers can be detached in Dispose; EnvDTE event objects that
        /// are not kept referenced can be collected, which silently drops their handlers.
        /// </summary>
        private BuildEvents _buildEvents;

        private SolutionEvents _solutionEvents;

        /// <summary>
        /// Assigned only when the ownership status is not Secondary, so it can be null at Dispose.
        /// </summary>
        [Reference]
        private EventsCookie _adviseSolutionEventsCookie;

        [Reference]
        private EventsCookie _adviseUpdateSolutionEventsCookie;

        /// <summary>
        /// Returns true when the solution lists at least one project and false for an empty
        /// solution; the only caller discards the result.
        /// </summary>
        private bool TrySynchronizeProjects()
        {
            var anyProject = false;
            IEnumerable<IVsHierarchy> projects = VsSolution.GetAllProjects();

            foreach (var hierarchy in projects)
            {
                // Each project is pushed synchronously, so a slow listener delays the loop and the
                // event that triggered it.
                RaiseDteProjectChanged(hierarchy.ToDteProject());
                anyProject = true;
            }

            return anyProject;
        }

        private void SynchronizeProjects()
        {
            TrySynchronizeProjects();
        }

        /// <summary>
        /// refreshNow selects Full, otherwise Deferred: build completion passes true, while
        /// update-solution end and configuration-batch end use the default and get Deferred.
        /// Projects are pushed before the solution-changed notification is queued.
        /// </summary>
        [NotEventHandler]
        private void OnSolutionLoaded(SolutionRefreshPauseCookie refreshPauseCookie, bool refreshNow = false)
        {
            SynchronizeProjects();
            RaiseSolutionChanged(refreshPauseCookie, refreshNow ? SolutionRefreshMode.Full : SolutionRefreshMode.Deferred);
        }

        private void RaiseSolutionChanged(SolutionRefreshPauseCookie refreshPauseCookie, SolutionRefreshMode refreshMode)
        {
            // Queued rather than called inline, so the native event handler returns before the
            // listener runs.
            BackgroundTaskHelper.Execute(
                () =>
                {
                    SolutionSourceIncomingEvents.OnSolutionChanged(refreshPauseCookie, refreshMode);
                });
        }

        private void RaiseSolutionChanging(SolutionRefreshPauseCookie buildPendingRefreshPauseCookie)
        {
            BackgroundTaskHelper.Execute(
                () =>
                {
                    SolutionSourceIncomingEvents.OnSolutionChanging(buildPendingRefreshPauseCookie);
                });
        }

        private void RaiseSolutionClosed()
        {
            BackgroundTaskHelper.Execute(
                () =>
                {
                    SolutionSourceIncomingEvents.OnSolutionClosed();
                });
        }

        /// <summary>
        /// reset is true only from IVsSolutionEvents2.OnAfterOpenSolution; the start-up path and
        /// background-load completion pass false.
        /// </summary>
        private void RaiseSolutionOpened(bool reset)
        {
            BackgroundTaskHelper.Execute(
                () =>
                {
                    SolutionSourceIncomingEvents.OnSolutionOpened(reset);
                });
        }

        /// <summary>
        /// The only notification made inline instead of through BackgroundTaskHelper.
        /// </summary>
        private void RaiseDteProjectChanged(Project project)
        {
            DteProjectEvents.OnDteProjectChanged(project);
        }

        /// <summary>
        /// The project object is captured by the lambda and used later on the background task.
        /// </summary>
        private void RaiseDteProjectRemoved(Project project)
        {
            BackgroundTaskHelper.Execute(
                () =>
                {
                    DteProjectEvents.OnDteProjectRemoved(project);
                });
        }

        /// <summary>
        /// The "null" fallback only affects the trace text; the project is still forwarded when its
        /// name can't be read.
        /// </summary>
        private void OnProjectRenamed(Project project, string oldname)
        {
            TraceUtility.TraceInformation("Project renamed: {0} -> {1}.", oldname, project.GetNameSafe() ?? "null");
            this.RaiseDteProjectChanged(project);
        }

        /// <summary>
        /// A DTE removal is forwarded as a project change, not a removal; removal notifications
        /// come only from OnQueryUnloadProject.
        /// </summary>
        private void OnProjectRemoved(Project project)
        {
            TraceUtility.TraceInformation("Project removed: {0}.", project.GetUniqueNameSafe() ?? "null");
            this.RaiseDteProjectChanged(project);
        }

        private void OnProjectAdded(Project project)
        {
            TraceUtility.TraceInformation("Project added: {0}.", project.GetUniqueNameSafe() ?? "null");
            this.RaiseDteProjectChanged(project);
        }

        /// <summary>
        /// Closes the pause opened by OnBuildBegin with the same build cookie and asks for a Full
        /// refresh.
        /// </summary>
        private void OnBuildDone(vsBuildScope scope, vsBuildAction action)
        {
            TraceUtility.TraceInformation("Build done: scope={0}, action={1}", scope, action);
            this.OnSolutionLoaded(_buildPendingRefreshPauseCookie, true);
        }

        private void OnBuildBegin(vsBuildScope scope, vsBuildAction action)
        {
            TraceUtility.TraceInformation("Build begin: scope={0}, action={1}", scope, action);
            this.RaiseSolutionChanging(_buildPendingRefreshPauseCookie);
        }

        /// <summary>
        /// The null checks cover a service that never started or returned early as Secondary, where
        /// none of these fields were set.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            this._adviseSolutionEventsCookie?.Dispose();
            this._adviseUpdateSolutionEventsCookie?.Dispose();

            if ( this._solutionEvents != null )
            {
                this._solutionEvents.ProjectRenamed -= this.OnProjectRenamed;
                this._solutionEvents.ProjectRemoved -= this.OnProjectRemoved;
                this._solutionEvents.ProjectAdded -= this.OnProjectAdded;
            }

            if ( this._buildEvents != null )
            {
                this._buildEvents.OnBuildBegin -= this.OnBuildBegin;
                this._buildEvents.OnBuildDone -= this.OnBuildDone;
            }
        }

        #region IAsyncAutoStartService Members
        /// <summary>
        /// Ownership status decides the role. Secondary only activates the listener. Primary
        /// subscribes, synchronizes, raises the initial notifications and activates the listener.
        /// Any other status subscribes and synchronizes but raises no initial notifications.
        /// </summary>
        async Task IAsyncAutoStartService.StartServiceAsync(CancellationToken cancellationToken)
        {
            TraceUtility.TraceInformation($"{nameof(SolutionWatcher)}.{nameof(IAsyncAutoStartService.StartServiceAsync)}");

            // The token is released in the finally block on every path, including the early
            // returns and exceptions.
            var (ownershipToken, ownershipStatus) =
                await this.DependencyInjectionContext.ObtainOwnershipAsync(typeof(PackageOwnershipGuids), cancellationToken);

            try
            {
                TraceUtility.TraceInformation($"{nameof(SolutionWatcher)}.{nameof(IAsyncAutoStartService.StartServiceAsync)} - ownershipStatus = {ownershipStatus}");

#pragma warning disable CA2255
                // Runs before any subscription is made, so the aspects are in place when the first
                // event arrives.
                this.InitializeAspects();

                switch (ownershipStatus)
                {
                    // Returns before the DTE events are hooked, leaving _solutionEvents and
                    // _buildEvents null.
                    case OwnershipStatus.Secondary:
                        this.SolutionSourceIncomingEvents.ActivateAndWait();
                        return;

                    // Covers Primary and every status other than Secondary.
                    default:
                        this._adviseSolutionEventsCookie = this.VsSolution.AdviseSolutionEvents(this);
                        this._adviseUpdateSolutionEventsCookie = this.SolutionBuildManager.AdviseUpdateSolutionEvents4(this);
                        break;
                }

                this._solutionEvents = this.Dte.Events.SolutionEvents;
                this._solutionEvents.ProjectRenamed += this.OnProjectRenamed;
                this._solutionEvents.ProjectRemoved += this.OnProjectRemoved;
                this._solutionEvents.ProjectAdded += this.OnProjectAdded;

                this._buildEvents = this.Dte.Events.BuildEvents;
                this._buildEvents.OnBuildBegin += this.OnBuildBegin;
                this._buildEvents.OnBuildDone += this.OnBuildDone;

                // Pushes the projects already loaded, because the subscriptions above only report
                // later changes.
                this.SynchronizeProjects();

                // Only Primary raises the initial Full change (with a null cookie, since no pause
                // was opened) and the opened notification; other statuses fall through to the
                // finally block.
                switch (ownershipStatus)
                {
                    case OwnershipStatus.Primary:
                        this.RaiseSolutionChanged(null, SolutionRefreshMode.Full);
                        this.RaiseSolutionOpened(reset:false);

                        this.SolutionSourceIncomingEvents.ActivateAndWait();
                        return;
                }
#pragma warning restore CA2255
            }
            finally
            {
                await ownershipToken.DisposeAsync();
            }
        }

        #endregion

        #region IVsSolutionEvents Members

        /// <summary>
        /// The IVsSolutionEvents copy of this handler and its IVsSolutionEvents2 twin both only
        /// trace.
        /// </summary>
        int IVsSolutionEvents.OnAfterOpenProject(IVsHierarchy pHierarchy, int fAdded)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnAfterOpenProject (event ignored)");
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnQueryCloseProject(IVsHierarchy pHierarchy, int fRemoving, ref int pfCancel)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnQueryCloseProject (event ignored)");
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnBeforeCloseProject(IVsHierarchy pHierarchy, int fRemoved)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnBeforeCloseProject (event ignored)");
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Uses the real hierarchy, the loaded project, rather than the stub it replaces.
        /// </summary>
        int IVsSolutionEvents.OnAfterLoadProject(IVsHierarchy pStubHierarchy, IVsHierarchy pRealHierarchy)
        {
            TraceUtility.TraceInformation($"IVsSolutionEvents.OnAfterLoadProject");

            this.RaiseDteProjectChanged(pRealHierarchy.ToDteProject());

            return VSConstants.S_OK;
        }

        /// <summary>
        /// Queues a removal for the project about to be unloaded; pfCancel is left untouched, so
        /// the unload is never vetoed.
        /// </summary>
        int IVsSolutionEvents.OnQueryUnloadProject(IVsHierarchy pRealHierarchy, ref int pfCancel)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnQueryUnloadProject (event ignored)");
            this.RaiseDteProjectRemoved(pRealHierarchy.ToDteProject());
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnBeforeUnloadProject(IVsHierarchy pRealHierarchy, IVsHierarchy pStubHierarchy)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnBeforeUnloadProject");
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnAfterOpenSolution(object pUnkReserved, int fNewSolution)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnAfterOpenSolution (event ignored)");
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnQueryCloseSolution(object pUnkReserved, ref int pfCancel)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnQueryCloseSolution (event ignored)");
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnBeforeCloseSolution(object pUnkReserved)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnBeforeCloseSolution (event ignored)");
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Only this IVsSolutionEvents copy raises the closed notification; the IVsSolutionEvents2
        /// copy just traces.
        /// </summary>
        int IVsSolutionEvents.OnAfterCloseSolution(object pUnkReserved)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnAfterCloseSolution");

            this.RaiseSolutionClosed();
            return VSConstants.S_OK;
        }

        #endregion

        #region IVsSolutionEvents2 Members

        int IVsSolutionEvents2.OnAfterOpenProject(IVsHierarchy pHierarchy, int fAdded)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnAfterOpenProject (event ignored)");
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents2.OnQueryCloseProject(IVsHierarchy pHierarchy, int fRemoving, ref int pfCancel)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnQueryCloseProject (event ignored)");
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents2.OnBeforeCloseProject(IVsHierarchy pHierarchy, int fRemoved)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnBeforeCloseProject (event ignored)");
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents2.OnAfterLoadProject(IVsHierarchy pStubHierarchy, IVsHierarchy pRealHierarchy)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnAfterLoadProject (event ignored)");
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents2.OnQueryUnloadProject(IVsHierarchy pRealHierarchy, ref int pfCancel)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnQueryUnloadProject (event ignored)");
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents2.OnBeforeUnloadProject(IVsHierarchy pRealHierarchy, IVsHierarchy pStubHierarchy)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnBeforeUnloadProject (event ignored)");
            return VSConstants.S_OK;
        }

        /// <summary>
        /// The only opened notification with reset true; the IVsSolutionEvents copy of this handler
        /// does nothing.
        /// </summary>
        int IVsSolutionEvents2.OnAfterOpenSolution(object pUnkReserved, int fNewSolution)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents2.OnAfterOpenSolution");
            this.RaiseSolutionOpened(reset: true);
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents2.OnQueryCloseSolution(object pUnkReserved, ref int pfCancel)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnQueryCloseSolution (event ignored)");
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents2.OnBeforeCloseSolution(object pUnkReserved)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnBeforeCloseSolution (event ignored)");
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents2.OnAfterCloseSolution(object pUnkReserved)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnAfterCloseSolution (event ignored)");

            return VSConstants.S_OK;
        }

        int IVsSolutionEvents2.OnAfterMergeSolution(object pUnkReserved)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnAfterMergeSolution (event ignored)");
            return VSConstants.S_OK;
        }

        #endregion

        #region IVsSolutionLoadEvents Members

        int IVsSolutionLoadEvents.OnBeforeOpenSolution(string pszSolutionFilename)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnBeforeOpenSolution (event ignored)");
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Opens a pause with the background-load cookie; OnAfterBackgroundSolutionLoadComplete
        /// closes it with the same cookie.
        /// </summary>
        int IVsSolutionLoadEvents.OnBeforeBackgroundSolutionLoadBegins()
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnBeforeBackgroundSolutionLoadBegins");
            this.RaiseSolutionChanging(_solutionBackgroundLoadPendingRefreshPauseCookie);
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Reporting false lets each batch load at once instead of waiting for the next idle
        /// period.
        /// </summary>
        int IVsSolutionLoadEvents.OnQueryBackgroundLoadProjectBatch(out bool pfShouldDelayLoadToNextIdle)
        {
            pfShouldDelayLoadToNextIdle = false;
            TraceUtility.TraceInformation("IVsSolutionEvents.OnQueryBackgroundLoadProjectBatch (event ignored)");
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Opens a pause with the batch cookie, closed by OnAfterLoadProjectBatch.
        /// </summary>
        int IVsSolutionLoadEvents.OnBeforeLoadProjectBatch(bool fIsBackgroundIdleBatch)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnBeforeLoadProjectBatch");
            this.RaiseSolutionChanging( _projectBatchLoadPendingRefreshPauseCookie );
            return VSConstants.S_OK;
        }

        /// <summary>
        /// A Light refresh that does not resynchronize projects, because loaded projects already
        /// arrive through OnAfterLoadProject.
        /// </summary>
        int IVsSolutionLoadEvents.OnAfterLoadProjectBatch(bool fIsBackgroundIdleBatch)
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnAfterLoadProjectBatch");
            this.RaiseSolutionChanged( _projectBatchLoadPendingRefreshPauseCookie, SolutionRefreshMode.Light );
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Closes the background-load pause with a Light refresh and then reports the solution as
        /// opened without reset.
        /// </summary>
        int IVsSolutionLoadEvents.OnAfterBackgroundSolutionLoadComplete()
        {
            TraceUtility.TraceInformation("IVsSolutionEvents.OnAfterBackgroundSolutionLoadComplete");
            this.RaiseSolutionChanged(_solutionBackgroundLoadPendingRefreshPauseCookie, SolutionRefreshMode.Light );
            this.RaiseSolutionOpened(reset: false);
            return VSConstants.S_OK;
        }

        #endregion

        #region IVsUpdateSolutionEvents Members

        /// <summary>
        /// Setting 0 lets the first update action start without delay.
        /// </summary>
        void IVsUpdateSolutionEvents4.UpdateSolution_QueryDelayFirstUpdateAction(out int pfDelay)
        {
            pfDelay = 0;
        }

        /// <summary>
        /// Opens a pause with the update cookie, closed by UpdateSolution_EndLastUpdateAction.
        /// </summary>
        void IVsUpdateSolutionEvents4.UpdateSolution_BeginFirstUpdateAction()
        {
            TraceUtility.TraceInformation("IVsUpdateSolutionEvents4.UpdateSolution_BeginFirstUpdateAction");
            this.RaiseSolutionChanging(_solutionUpdatePendingRefreshPauseCookie);
        }

        /// <summary>
        /// Goes through OnSolutionLoaded, so projects are resynchronized and the refresh is
        /// Deferred.
        /// </summary>
        void IVsUpdateSolutionEvents4.UpdateSolution_EndLastUpdateAction()
        {
            TraceUtility.TraceInformation("IVsUpdateSolutionEvents4.UpdateSolution_EndLastUpdateAction");
            this.OnSolutionLoaded(_solutionUpdatePendingRefreshPauseCookie);
        }

        /// <summary>
        /// Per-action begin and end are only traced; the solution-wide pair above brackets the
        /// whole update.
        /// </summary>
        void IVsUpdateSolutionEvents4.UpdateSolution_BeginUpdateAction(uint dwAction)
        {
            TraceUtility.TraceInformation(
                "IVsUpdateSolutionEvents4.UpdateSolution_BeginUpdateAction({0}) (event ignored)", dwAction);
        }

        void IVsUpdateSolutionEvents4.UpdateSolution_EndUpdateAction(uint dwAction)
        {
            TraceUtility.TraceInformation(
                "IVsUpdateSolutionEvents4.UpdateSolution_EndUpdateAction({0}) (event ignored)", dwAction);
        }

        #endregion

        #region IVsUpdateSolutionEvents4 Members

        /// <summary>
        /// Opens a pause with the configuration-batch cookie, closed by
        /// OnActiveProjectCfgChangeBatchEnd.
        /// </summary>
        void IVsUpdateSolutionEvents4.OnActiveProjectCfgChangeBatchBegin()
        {
            TraceUtility.TraceInformation($"IVsUpdateSolutionEvents4.OnActiveProjectCfgChangeBatchBegin");
            this.RaiseSolutionChanging(_activeProjectCfgChangeBatchPendingRefreshPauseCookie);
        }

        /// <summary>
        /// Resynchronizes projects, since a configuration change can alter each project, then
        /// closes the pause with a Deferred refresh.
        /// </summary>
        void IVsUpdateSolutionEvents4.OnActiveProjectCfgChangeBatchEnd()
        {
            TraceUtility.TraceInformation($"IVsUpdateSolutionEvents4.OnActiveProjectCfgChangeBatchEnd");
            this.OnSolutionLoaded(_activeProjectCfgChangeBatchPendingRefreshPauseCookie);
        }

        #endregion

        /// <summary>
        /// One static cookie per kind of operation; the same instance is passed to the matching
        /// changing and changed calls, so the listener can pair them by identity.
        /// </summary>
        private static readonly SolutionRefreshPauseCookie _buildPendingRefreshPauseCookie
            = new SolutionRefreshPauseCookie();
        private static readonly SolutionRefreshPauseCookie _projectBatchLoadPendingRefreshPauseCookie
            = new SolutionRefreshPauseCookie();
        private static readonly SolutionRefreshPauseCookie _solutionBackgroundLoadPendingRefreshPauseCookie
            = new SolutionRefreshPauseCookie();
        private static readonly SolutionRefreshPauseCookie _solutionUpdatePendingRefreshPauseCookie
            = new SolutionRefreshPauseCookie();
        private static readonly SolutionRefreshPauseCookie _activeProjectCfgChangeBatchPendingRefreshPauseCookie
            = new SolutionRefreshPauseCookie();
    }
}
