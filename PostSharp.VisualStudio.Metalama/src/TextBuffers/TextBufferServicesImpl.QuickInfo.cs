/*
 * Provides the QuickInfo tooltip for compile-time code by reusing the classification of the
 * buffer's snapshot. It finds the spans under the pointer that have a description, keeps the
 * shortest, and returns that description over a tracking span.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Metalama.Framework.DesignTime.Contracts.Classification;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;

namespace PostSharp.VisualStudio.Metalama.TextBuffers;

internal sealed partial class TextBufferServicesImpl // QuickInfo
{
    /// <summary>
    /// Tells which kind of compile-time code is under the pointer, from the innermost classified span that
    /// contains it; nothing for run-time code, or without a licence.
    /// </summary>
    public async Task<QuickInfoItem?> GetQuickInfoItemAsync( IAsyncQuickInfoSession session, CancellationToken cancellationToken )
    {
        // Gives no tooltip until the shared services are initialized and licensed, or when the
        // trigger point cannot be mapped to the current snapshot.
        if ( !this._services.IsInitialized || !this._services.LicensingService.IsLicensed
                                           || session.GetTriggerPoint( this._textBuffer.CurrentSnapshot ) is not { } triggerPoint )
        {
            return null;
        }

        var result = await this.GetClassificationsAsync( triggerPoint.Snapshot, cancellationToken );

        // The filter drops run-time spans and ordering by length picks the innermost span: a
        // 5-character dynamic expression inside 40 characters of compile-time code wins, because
        // both contain the position.
        var classifiedSpan = result?.ClassifiedTextCollection.GetClassifiedTextSpans()
            .Where( s => s.Span.Contains( triggerPoint.Position ) && GetQuickInfoText( s.Classification ) != null )
            .OrderBy( s => s.Span.Length )
            .FirstOrDefault();

        // No span, or a zero-length one, gives no tooltip.
        if ( classifiedSpan is not { Span.Length: > 0 } span )
        {
            return null;
        }

        // EdgeInclusive tracking makes the tooltip's span grow when text is typed at either of its
        // edges.
        return new QuickInfoItem(
            triggerPoint.Snapshot.CreateTrackingSpan( span.Span.Start, span.Span.Length, SpanTrackingMode.EdgeInclusive ),
            GetQuickInfoText( span.Classification ) );
    }

    private static string? GetQuickInfoText( DesignTimeTextSpanClassification classification )
        => classification switch
        {
            DesignTimeTextSpanClassification.Dynamic => "Metalama: dynamic expression, evaluated at run time.",
            DesignTimeTextSpanClassification.TemplateKeyword => "Metalama: template keyword.",
            DesignTimeTextSpanClassification.CompileTimeVariable => "Metalama: compile-time variable.",
            DesignTimeTextSpanClassification.CompileTime => "Metalama: compile-time code, executed when the project is built.",
            _ => null
        };
}
