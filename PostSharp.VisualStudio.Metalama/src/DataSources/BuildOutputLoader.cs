/*
 * A no-op build output loader: its queue always reads as empty, and every load, unload and
 * clean-up call returns an already completed task without doing any work.
 */
using System;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Metalama.DataSources
{
    internal class BuildOutputLoader : IBuildOutputLoader
    {
        public bool IsQueueEmpty => true;

        public event EventHandler<EventArgs> QueueEmpty
        {
            // The handler is called at once when it subscribes, because the queue is never filled
            // and so would never signal later.
            add => value( this, EventArgs.Empty );
            remove { }
        }

        public Task CleanUpAsync() => Task.CompletedTask;

        public Task LoadAsync( IProjectTargetInfo project, CancellationToken token ) => Task.CompletedTask;

        public Task UnloadAsync( IProjectTargetInfo project ) => Task.CompletedTask;
    }
}
