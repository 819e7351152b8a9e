/*
 * Runs a quick action for a given context. InvokeAsync records feature usage, then either shows a
 * wizard or runs the action's progress tasks directly. When a subclass supplies a user-interface
 * process, that process and a progress process backed by this instance go to a modal wizard
 * window. Otherwise the tasks from GetTasksAsync are collected: if any is long-running they also
 * go to the wizard, and if none is they run one after another with no progress reporting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Serialization;
using PostSharp.Settings.Abstractions;
using PostSharp.Settings.SollaRen.Resources;
using PostSharp.Settings.Profiling;
using PostSharp.Settings.Wizard;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Abstractions.View;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction
{
    [Immutable]
    public abstract class QuickActionInstance : IQuickActionInstance
    {
        /// <summary>
        /// Built on first access of State, so an overridden CreateState runs after construction and
        /// is called at most once.
        /// </summary>
        private readonly Lazy<QuickActionInstanceState> _state;

        protected QuickActionInstance( QuickAction parent, QuickActionContext context )
        {
            this.Parent = parent;
            this.Context = context;
            this._state = new Lazy<QuickActionInstanceState>( this.CreateState );
        }

        public abstract Task<IEnumerable<IProgressTask>> GetTasksAsync( bool acceptCache, CancellationToken cancellationToken 
            );

        IQuickAction IQuickActionProperties.QuickAction => this.Parent;


        [Reference] protected QuickActionContext Context { get; }

        [Reference] protected QuickAction Parent { get; }
        
        public virtual float Priority => this.Parent.Priority;

        public virtual string Caption => this.Parent.Caption;

        public virtual string Description => this.Parent.Description;

        public virtual bool HasDialog => false;

        protected virtual QuickActionInstanceState CreateState() => new QuickActionInstanceState();

        protected QuickActionInstanceState State => this._state.Value;

        
        public virtual async Task InvokeAsync(CancellationToken cancellationToken)
        {
            // Check if we have anything to display to the user
            SettingsServices.Instance.MetricsUtilities.ReportFeatureUsage(this.Parent.GetType().Name);

            var wizardProcesses = new List<IWizardProcess>();

            // A non-null process means a dialog is needed, so the task list is not fetched here
            // and this instance serves as the task provider.
            IWizardProcess? userInterface = this.GetUserInterface();
            IProgressTaskProvider? taskProvider = null;
            bool hasUserInterface = false;
            ProgressTaskCollection? tasks = null;

            if ( userInterface != null )
            {
                wizardProcesses.Add( userInterface );
                hasUserInterface = true;
                taskProvider = this;
            }
            else
            {
                // The tasks are put into a list once, so the long-running check and the later loop
                // see the same tasks.
                tasks = new ProgressTaskCollection( (await this.GetTasksAsync( true, cancellationToken )).ToList() );

                if ( tasks.Any( task => task.IsLongRunning ) )
                {
                    hasUserInterface = true;
                    taskProvider = tasks;
                }
            }


            // hasUserInterface is true only when taskProvider was set. When it is false,
            // userInterface was null and tasks was filled in the else branch, so both
            // null-forgiving operators hold.
            if ( hasUserInterface )
            {
                wizardProcesses.Add( new ProgressProcess( taskProvider!, true, true ) {CompletedMessage = "The project has been successfully modified."} );
                await this.OpenWizardAsync( wizardProcesses );
            }
            else
            {
                try
                {
                    // Tasks run in list order, and cancellation is checked before each. An
                    // OperationCanceledException ends the loop silently, and the effects of tasks
                    // that already ran stay in place.
                    foreach ( IProgressTask task in tasks! )
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        await task.ExecuteAsync( NullProgressTaskObserver.Instance, cancellationToken );
                    }
                }
                catch ( OperationCanceledException )
                {
                }
            }
        }

        /// <summary>
        /// Opens the window synchronously and returns an already-completed task once
        /// OpenWizardWindow returns.
        /// </summary>
        [NoThreadMonitoring]
        private Task OpenWizardAsync( List<IWizardProcess> wizardProcesses )
        {
            this.OpenWizardWindow( wizardProcesses );
            return Task.CompletedTask;
        }


        private void OpenWizardWindow( List<IWizardProcess> wizardProcesses )
        {
            var dialog = new VsWizardWindow( PostSharpBranding.Instance, wizardProcesses ) {Title = this.Parent.Caption};

            dialog.ShowModal();
        }


        public virtual IWizardProcess? GetUserInterface() => null;
        
        /// <summary>
        /// Given to tasks that run without a dialog, and any status text it receives is discarded.
        /// </summary>
        private class NullProgressTaskObserver : IProgressTaskObserver
        {
            public static readonly NullProgressTaskObserver Instance = new NullProgressTaskObserver();

            public void SetStatusText( string status )
            {
            }
        }
    }
}
