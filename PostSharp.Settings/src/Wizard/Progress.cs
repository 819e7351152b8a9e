using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace PostSharp.Settings.Wizard.Progress
{
    /// <summary>
    /// A unit of work that a wizard's progress page runs.
    /// </summary>
    public interface IProgressTask
    {
        string Caption { get; }

        /// <summary>Whether the task takes long enough that its progress must be shown.</summary>
        bool IsLongRunning { get; }

        Task ExecuteAsync( IProgressTaskObserver observer, CancellationToken cancellationToken );
    }

    /// <summary>
    /// Receives the status of the task that runs.
    /// </summary>
    public interface IProgressTaskObserver
    {
        void SetStatusText( string status );
    }

    /// <summary>
    /// Gives the tasks to run, once the pages before the progress page have been gone through.
    /// </summary>
    public interface IProgressTaskProvider
    {
        Task<IEnumerable<IProgressTask>> GetTasksAsync( bool acceptCache, CancellationToken cancellationToken );
    }

    /// <summary>
    /// Tasks that are already known.
    /// </summary>
    public sealed class ProgressTaskCollection : ReadOnlyCollection<IProgressTask>, IProgressTaskProvider
    {
        public ProgressTaskCollection( IList<IProgressTask> tasks ) : base( tasks ) { }

        public Task<IEnumerable<IProgressTask>> GetTasksAsync( bool acceptCache, CancellationToken cancellationToken )
            => Task.FromResult<IEnumerable<IProgressTask>>( this );
    }

    /// <summary>
    /// The last process of a wizard: a page that runs the tasks of the provider one after the other, showing the
    /// status of each, then the completed message.
    /// </summary>
    public sealed class ProgressProcess : IWizardProcess
    {
        private readonly IProgressTaskProvider _taskProvider;
        private readonly bool _acceptCache;
        private readonly bool _closeWhenCompleted;

        /// <param name="acceptCache">Passed to the provider when the tasks are asked for.</param>
        /// <param name="closeWhenCompleted">Whether Next closes the wizard once the tasks have run.</param>
        public ProgressProcess( IProgressTaskProvider taskProvider, bool acceptCache, bool closeWhenCompleted )
        {
            this._taskProvider = taskProvider;
            this._acceptCache = acceptCache;
            this._closeWhenCompleted = closeWhenCompleted;
        }

        public string? CompletedMessage { get; set; }

        public Task<IWizardPart[]> GetPartsAsync( IWizardController controller )
            => Task.FromResult( new IWizardPart[] { new ProgressPage( controller, this ) } );

        private sealed class ProgressPage : WizardPage, IProgressTaskObserver
        {
            private readonly ProgressProcess _process;
            private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };
            private bool _completed;

            public ProgressPage( IWizardController controller, ProgressProcess process ) : base( controller, process, "Progress" )
            {
                this._process = process;
                this.Content = this._status;
            }

            public void SetStatusText( string status ) => this._status.Text = status;

            public override async void OnActivated()
            {
                this.NextButtonEnabled = false;

                try
                {
                    foreach ( var task in await this._process._taskProvider.GetTasksAsync( this._process._acceptCache, ApplicationClosingCancellation.Token ) )
                    {
                        this.SetStatusText( task.Caption );
                        await task.ExecuteAsync( this, ApplicationClosingCancellation.Token );
                    }

                    this.SetStatusText( this._process.CompletedMessage ?? "Completed." );
                }
                catch ( Exception e ) when ( e is not OperationCanceledException )
                {
                    this.SetStatusText( e.Message );
                }

                this._completed = true;
                this.NextButtonEnabled = true;
            }

            public override Task OnNextAsync()
            {
                if ( this._completed && this._process._closeWhenCompleted )
                {
                    this.Controller.Close( true );

                    return Task.CompletedTask;
                }

                return base.OnNextAsync();
            }
        }
    }

    /// <summary>
    /// Two processes shown one after the other.
    /// </summary>
    public sealed class CompositeProgressProcess : IWizardProcess
    {
        private readonly IWizardProcess[] _processes;

        public CompositeProgressProcess( params IWizardProcess[] processes ) => this._processes = processes;

        public async Task<IWizardPart[]> GetPartsAsync( IWizardController controller )
        {
            var parts = new List<IWizardPart>();

            foreach ( var process in this._processes )
            {
                parts.AddRange( await process.GetPartsAsync( controller ) );
            }

            return parts.ToArray();
        }
    }
}
