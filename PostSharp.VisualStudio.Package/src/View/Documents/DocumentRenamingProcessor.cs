/*
 * Forwards file-rename notifications to a listener that is obtained asynchronously through
 * dependency injection.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.DynamicAdvising;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using System;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Package.View.Documents
{
    /// <summary>
    /// Under the PostSharp Actor model, calls to this class are queued and run one at a time, so
    /// renames are forwarded in the order they arrive.
    /// </summary>
    [Actor]
    public sealed class DocumentRenamingProcessor
    {
        // The reference to the renamed file events listener
        [Import( Name = "PostSharp.VisualStudio.Abstractions.Model.ProjectSystem.IRenamedFilesEventsListener", Optional = false )]
        private AsyncRef<IRenamedFilesEventsListener> RenamedFilesEvents { get; set; }

        /// <summary>
        /// Waits for the imported listener if it is not yet available. That wait is cancelled when
        /// the application closes, in which case the rename is not forwarded. The count and both
        /// arrays are passed on unchanged.
        /// </summary>
        public async Task OnFilesRenamedAsync( int count, string[] oldNames, string[] newNames )
        {
            // Get the event listener
            var renamedFilesEventListener = await this.RenamedFilesEvents.GetValueAsync( ApplicationClosingCancellation.Token );

            // Forward the event
            renamedFilesEventListener.OnFilesRenamed( count, oldNames, newNames );
        }
    }
}
