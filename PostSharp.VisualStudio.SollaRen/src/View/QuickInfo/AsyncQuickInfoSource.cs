/*
 * Builds a Quick Info item for an async editor session from the shared lookup in the base class.
 * It passes in the session's view, trigger point and dismiss callback, and returns null when no
 * content is found.
 */
using Microsoft.VisualStudio.Language.Intellisense;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.SollaRen.View.QuickInfo;

[SafeAsyncInitializedObject]
internal class AsyncQuickInfoSource : BaseQuickInfoSource, IAsyncQuickInfoSource
{
    public async Task<QuickInfoItem?> GetQuickInfoItemAsync( IAsyncQuickInfoSession session, CancellationToken cancellationToken )
    {
        var textView = session.TextView;

        // The trigger point is mapped onto the buffer's current snapshot and may be null. The
        // dismiss callback starts dismissal without awaiting it.
        var (trackingSpan, content) = await this.GetQuickInfoItemAsync(
            textView,
            session.GetTriggerPoint( textView.TextBuffer.CurrentSnapshot ),
            () => _ = session.DismissAsync(),
            cancellationToken );

        // Returning null means this source contributes no item.
        if ( content == null )
        {
            return null;
        }

        return new QuickInfoItem( trackingSpan, content );
    }
}
