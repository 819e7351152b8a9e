/*
 * Forwards each project-map change notification to a listener obtained by awaiting an asynchronous
 * reference.
 */
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using PostSharp.Aspects;
using PostSharp.Constraints;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio;
using PostSharp.VisualStudio.Abstractions;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using Task = System.Threading.Tasks.Task;

namespace PostSharp.VisualStudio.Package.Services.ProjectSystem
{
    /// <summary>
    /// As a PostSharp actor, calls to this class run one at a time, so overlapping notifications
    /// reach the listener sequentially.
    /// </summary>
    [Actor]
    internal sealed class ProjectMapChangeProcessor
    {
        [Import]
        private AsyncRef<IProjectMapChangedEventsListener> ProjectMapChangedEvents { get; set; }

        public async Task OnProjectMapChangedAsync()
        {
            // The call waits until the listener can be obtained; if the token is cancelled first,
            // the listener is not called.
            var listener = await this.ProjectMapChangedEvents.GetValueAsync( ApplicationClosingCancellation.Token );
            listener.OnProjectMapChanged();
        }
    }
}
