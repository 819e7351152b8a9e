/*
 * Tracks the currently open solution and the workspace refresh status, fed by workspace event
 * callbacks and read by consumers. OnSolutionOpening replaces an already completed solution task
 * so that later GetSolutionAsync calls wait for the new solution, runs the queued opening actions,
 * and records that an opening has happened. OnSolutionUpdated completes the pending task with the
 * solution stored by OnWorkspaceInitialized and raises SolutionUpdated. If an update arrives
 * before initialization, the task completes with null.
 */
using Microsoft.VisualStudio.Threading;
using Microsoft.VisualStudio.Shell;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.Services;
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;

namespace PostSharp.VisualStudio.Package.Services.ProjectSystem
{
    [NotifyPropertyChanged]
    [ReaderWriterSynchronized]
    [OwnExport( typeof(IWorkspaceInfo), typeof(IWorkspaceEventListener), typeof(IWorkspaceStatusService) )]
    internal class WorkspaceInfoService
        : IWorkspaceInfo,
          IWorkspaceStatusService,
          INotifyPropertyChanged,
          IWorkspaceEventListener
    
    {
        /// <summary>
        /// Completed at most once per opening cycle; GetSolutionAsync callers await it.
        /// </summary>
        private TaskCompletionSource<ISolutionInfo> _solutionTask = new();
        [Child] private AdvisableCollection<Action> _solutionOpeningActions = new();
        /// <summary>
        /// Never reset here, so after the first opening every newly registered action runs
        /// immediately instead of being queued.
        /// </summary>
        private bool _gotSolutionOpeningEvent = false;

        private PsSolutionInfo? Solution { get; set; }

        public event EventHandler SolutionUpdated;

        /// <summary>
        /// Starts as refreshing until SetRefreshing clears it.
        /// </summary>
        public bool IsRefreshing { get; private set; } = true;
        public string? RefreshingReason { get; private set; } = "Workspace is initializing.";

        void IWorkspaceEventListener.SetRefreshing(bool isRefreshing, string? reason)
        {
            this.IsRefreshing = isRefreshing;
            this.RefreshingReason = reason;
        }

        void IWorkspaceEventListener.OnWorkspaceInitialized([Required] ISolutionInfo solution)
        {
            // The cast throws if the solution is not a PsSolutionInfo.
            this.Solution = (PsSolutionInfo?) solution;
        }

        void IWorkspaceEventListener.OnSolutionOpening()
        {
            // If previous solution was loaded, we have to create a new _solutionTask task
            if ( this._solutionTask.Task.IsCompleted )
            {
                this._solutionTask = new TaskCompletionSource<ISolutionInfo>();
            }
            
            foreach (var action in this._solutionOpeningActions)
            {
                action();
            }

            // Clearing after the loop keeps the actions from running again on a later opening.
            this._solutionOpeningActions.Clear();
            this._gotSolutionOpeningEvent = true;

        }


        void IWorkspaceEventListener.OnSolutionUpdated()
        {
             // Only the first update after an opening completes the task; later updates just raise
             // the event.
             if ( !this._solutionTask.Task.IsCompleted )
            {
                this._solutionTask.TrySetResult(this.Solution);
            }

            this.SolutionUpdated?.Invoke(this, EventArgs.Empty);
        }

        public Task<ISolutionInfo> GetSolutionAsync( CancellationToken cancellationToken)
        {
            // Cancelling abandons only this caller's wait; the shared task stays pending.
            return this._solutionTask.Task.WithCancellation(cancellationToken);
        }

        public void RegisterSolutionOpeningAction(Action action)
        {
            // Runs synchronously on the caller's thread.
            if (this._gotSolutionOpeningEvent)
            {
                action();
            }
            else
            {
                this._solutionOpeningActions.Add(action);
            }
        } 

        ISolutionInfo IWorkspaceInfo.Solution => this.Solution;

        private void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler? PropertyChanged;


    }
}
