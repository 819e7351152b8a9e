/*
 * Resolves the enhanced code element at a text position and asks an imported content provider for
 * its Quick Info content, returning the element's tracking span with that content. Guards run in
 * order: initialization, the marker and tooltip options, a non-null position, a span provider for
 * the view, and a found element. The first guard that fails yields (null, null).
 */
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Options;
using PostSharp.VisualStudio.Abstractions.Threading;
using PostSharp.VisualStudio.SollaRen.Services.QuickInfo;
using PostSharp.VisualStudio.SollaRen.View.Markers;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.SollaRen.View.QuickInfo;

/// <summary>
/// Shows information about the code element at a given position.
/// </summary>
internal abstract class BaseQuickInfoSource : AsyncInitializedObject
{
    /// <summary>
    /// Both imported properties are expected to be filled during asynchronous initialization; later
    /// code dereferences them with ! only after the IsInitialized check.
    /// </summary>
    [Reference]
    [Import]
    private IQuickInfoContentProvider? QuickInfoContentProvider { get; set; }

    [Import]
    private PostSharp.VisualStudio.Abstractions.Options.IEditorOptions? EditorOptions { get; set; }

    protected async ValueTask<(ITrackingSpan? TrackingSpan, object? Content)> GetQuickInfoItemAsync(
        ITextView textView, SnapshotPoint? snapshotPoint, Action dismissAction, CancellationToken cancellationToken )
    {
        if ( !this.IsInitialized )
        {
            // We don't have the MEF services yet - return the default QuickInfo.
            return (null, null);
        }

        if ( !this.EditorOptions!.ShowTextMarkers )
        {
            // Markers disabled.
            return (null, null);
        }

        if ( !this.EditorOptions!.ShowTooltips )
        {
            // Tooltips disabled.
            return (null, null);
        }

        if ( snapshotPoint == null )
        {
            // No position.
            return (null, null);
        }

        EnhancedSpanProvider? spanProvider = EnhancedSpanProvider.GetProvider( textView );

        if ( spanProvider == null )
        {
            // We don't have a provider for the current IWpfTextView.
            return (null, null);
        }

        // The position is the absolute character offset in the trigger snapshot; the tracking span
        // comes back with the element and is returned unchanged.
        var (codeElement, trackingSpan) = await spanProvider.GetEnhancedCodeElementAtPositionAsync( snapshotPoint.Value.Position, cancellationToken );

        if ( codeElement == null )
        {
            return (null, null);
        }

        // The dismiss callback is handed on so the content can close the session; the content
        // itself may be null.
        var content = await this.QuickInfoContentProvider!.GetQuickInfoContentAsync( codeElement, dismissAction, cancellationToken );

        return (trackingSpan, content);
    }
}
