/*
 * Forwards text-view creation to an injected listener that is resolved asynchronously.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.SollaRen.View.Markers
{
    [Actor]
    internal sealed class TextViewProcessor
    {
        [Import]
        private AsyncRef<ITextViewEventsListener> TextViewEvents { get; set; }

        public async Task OnTextViewCreatedAsync( string filePath, TextMarkerLayer layer )
        {
            // Waits for the listener to become available, cancelled by the application-closing
            // token.
            ITextViewEventsListener textViewEvents = await this.TextViewEvents.GetValueAsync(ApplicationClosingCancellation.Token);

            textViewEvents.OnTextViewCreated(filePath, layer);
        }
    }
}
