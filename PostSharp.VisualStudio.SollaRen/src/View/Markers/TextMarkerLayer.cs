/*
 * Underlines, in each C# or Visual Basic document view, the declarations that the code parsing
 * service reports as enhanced. The creation listener builds a marker layer for each view whose
 * buffer has a document, and passes it with the file path to a processor. The layer makes a span
 * provider, which stores itself in the view's properties. The provider turns element locations
 * into tracking spans and caches the task until it is invalidated. Once enabled, the layer drops
 * that cache on code changes and new snapshots, and redraws its adornments on the main thread
 * after each layout change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using PostSharp.Settings;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.SollaRen.Model.Aspects;
using PostSharp.VisualStudio.SollaRen.Services.Language;

namespace PostSharp.VisualStudio.SollaRen.View.Markers
{
    /// <summary>
    /// Told when an editor view opens a file, with the layer that draws the markers of that view.
    /// </summary>
    internal interface ITextViewEventsListener
    {
        /// <summary>
        /// Receives the path of the document the view shows, with the layer made for that view.
        /// </summary>
        void OnTextViewCreated( string filePath, TextMarkerLayer layer );
    }

    /// <summary>
    /// Gives, for a code editor view, the enhanced declarations of its file and where they stand in the buffer.
    /// The provider of a view is kept in the view's properties.
    /// </summary>
    internal sealed class EnhancedSpanProvider
    {
        private readonly IWpfTextView _view;
        private readonly ICodeParsingService _codeParsingService;
        /// <summary>
        /// Null until first asked for and after Invalidate; caching the task rather than its result
        /// lets callers that arrive during parsing share one computation.
        /// </summary>
        private Task<IReadOnlyList<(EnhancedCodeElement Element, ITrackingSpan Span)>>? _spans;

        public EnhancedSpanProvider( IWpfTextView view, ICodeParsingService codeParsingService )
        {
            this._view = view;
            this._codeParsingService = codeParsingService;
            // GetProvider looks the provider up under this key; a second provider for the same
            // view replaces the first.
            view.Properties[typeof(EnhancedSpanProvider)] = this;
        }

        public static EnhancedSpanProvider? GetProvider( ITextView view )
            => view.Properties.TryGetProperty( typeof(EnhancedSpanProvider), out EnhancedSpanProvider provider ) ? provider : null;

        /// <summary>Forgets the enhanced declarations, which are found again when next asked for.</summary>
        public void Invalidate() => this._spans = null;

        /// <summary>
        /// The shared computation runs with the first caller's token; if that token is cancelled,
        /// the cancelled task stays cached and is returned to later callers until Invalidate.
        /// </summary>
        public Task<IReadOnlyList<(EnhancedCodeElement Element, ITrackingSpan Span)>> GetEnhancedSpansAsync( CancellationToken cancellationToken )
            => this._spans ??= this.ComputeEnhancedSpansAsync( cancellationToken );

        public async Task<(EnhancedCodeElement? Element, ITrackingSpan? Span)> GetEnhancedCodeElementAtPositionAsync( int position, CancellationToken cancellationToken )
        {
            // Taken before the await, so the spans are mapped onto the text as it stood when the
            // call began.
            var snapshot = this._view.TextSnapshot;

            foreach ( var (element, span) in await this.GetEnhancedSpansAsync( cancellationToken ) )
            {
                var snapshotSpan = span.GetSpan( snapshot );

                // Both ends count: a span covering 10 to 15 matches positions 10 through 15, and
                // the first match wins.
                if ( snapshotSpan.Start <= position && position <= snapshotSpan.End )
                {
                    return (element, span);
                }
            }

            return (null, null);
        }

        private async Task<IReadOnlyList<(EnhancedCodeElement Element, ITrackingSpan Span)>> ComputeEnhancedSpansAsync( CancellationToken cancellationToken )
        {
            // Spans are created against this snapshot, and tracking maps them onto later ones.
            var snapshot = this._view.TextSnapshot;
            var elements = await this._codeParsingService.GetEnhancedCodeElementsAsync( this._view, cancellationToken );
            var spans = new List<(EnhancedCodeElement, ITrackingSpan)>();

            // Locations count lines and columns from 1; hidden elements have no location.
            foreach ( var element in elements ?? Array.Empty<EnhancedCodeElement>() )
            {
                // Locations on lines past the end of the snapshot are skipped.
                if ( element.Location is { } location && location.Line >= 1 && location.Line <= snapshot.LineCount )
                {
                    var line = snapshot.GetLineFromLineNumber( location.Line - 1 );
                    // Columns past the end of the line are clamped to its length: a line starting
                    // at 100 with length 20, StartColumn 5 and EndColumn 30, gives start 104 and
                    // end 120, a span of 16 characters.
                    var start = line.Start.Position + Math.Min( location.StartColumn - 1, line.Length );
                    var end = line.Start.Position + Math.Min( location.EndColumn - 1, line.Length );
                    // Max keeps the length at zero when EndColumn is before StartColumn;
                    // EdgeExclusive keeps text typed at either edge out of the span.
                    spans.Add( (element, snapshot.CreateTrackingSpan( start, Math.Max( end - start, 0 ), SpanTrackingMode.EdgeExclusive )) );
                }
            }

            return spans;
        }
    }

    /// <summary>
    /// Draws a marker under each enhanced declaration of a view while it is enabled.
    /// </summary>
    internal sealed class TextMarkerLayer : IDisposable
    {
        /// <summary>
        /// The layer is exported and fetched from the view under this name, so the two must match.
        /// </summary>
        public const string LayerName = "PostSharpTextMarkers";

        /// <summary>
        /// One brush is shared by every marker of every view.
        /// </summary>
        private static readonly Brush _markerBrush = new SolidColorBrush( Color.FromRgb( 0x8A, 0x6F, 0xC7 ) );

        private readonly IWpfTextView _view;
        private readonly EnhancedSpanProvider _spanProvider;
        private readonly IAdornmentLayer _layer;
        private readonly ICodeParsingService _codeParsingService;
        /// <summary>
        /// Lets Enable and Disable attach and detach the handlers at most once, and tells a draw
        /// that ends after Disable to leave the layer empty.
        /// </summary>
        private bool _isEnabled;

        public TextMarkerLayer( IWpfTextView view, ICodeParsingService codeParsingService )
        {
            this._view = view;
            this._codeParsingService = codeParsingService;
            this._spanProvider = new EnhancedSpanProvider( view, codeParsingService );
            this._layer = view.GetAdornmentLayer( LayerName );
        }

        public void Enable()
        {
            if ( this._isEnabled )
            {
                return;
            }

            this._isEnabled = true;
            this._view.LayoutChanged += this.OnLayoutChanged;
            this._codeParsingService.Changed += this.OnCodeChanged;
            // Drawing at once means markers show without waiting for the next layout change.
            this.InvalidateEnhancedSpans();
        }

        public void Disable()
        {
            if ( !this._isEnabled )
            {
                return;
            }

            this._isEnabled = false;
            this._view.LayoutChanged -= this.OnLayoutChanged;
            this._codeParsingService.Changed -= this.OnCodeChanged;
            // The removal is queued onto the main thread, where this class touches the adornment
            // layer.
            this.RunOnMainThread( () => this._layer.RemoveAllAdornments() );
        }

        /// <summary>Finds the enhanced declarations again and redraws their markers.</summary>
        public void InvalidateEnhancedSpans()
        {
            // The cache is dropped before the draw is queued, so the draw computes the spans
            // again.
            this._spanProvider.Invalidate();
            this.RunOnMainThread( this.DrawAsync );
        }

        /// <summary>
        /// Dispose only disables; a second call does nothing more.
        /// </summary>
        public void Dispose() => this.Disable();

        private void OnCodeChanged( object? sender, EventArgs e ) => this.InvalidateEnhancedSpans();

        private void OnLayoutChanged( object sender, TextViewLayoutChangedEventArgs e )
        {
            // A new snapshot, as after an edit, drops the cached spans; a scroll or resize keeps
            // them and only redraws.
            if ( e.NewSnapshot != e.OldSnapshot )
            {
                this._spanProvider.Invalidate();
            }

            this.RunOnMainThread( this.DrawAsync );
        }

        /// <summary>
        /// The joinable task is not awaited, so callers return at once; the switch waits on the
        /// application-closing token.
        /// </summary>
        private void RunOnMainThread( Func<Task> action )
            => _ = ThreadHelper.JoinableTaskFactory.RunAsync(
                async () =>
                {
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync( ApplicationClosingCancellation.Token );
                    await action();
                } );

        private void RunOnMainThread( Action action ) => this.RunOnMainThread( () => { action(); return Task.CompletedTask; } );

        private async Task DrawAsync()
        {
            // The spans are awaited first, possibly off the main thread, and the method switches
            // back before touching the layer.
            var spans = await this._spanProvider.GetEnhancedSpansAsync( ApplicationClosingCancellation.Token );
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync( ApplicationClosingCancellation.Token );

            // Old markers go before the enabled check, so a draw that ends after Disable still
            // clears the layer.
            this._layer.RemoveAllAdornments();

            if ( !this._isEnabled || this._view.IsClosed )
            {
                return;
            }

            foreach ( var (_, trackingSpan) in spans )
            {
                // Mapping onto the current snapshot makes the markers follow edits made since
                // parsing.
                var span = trackingSpan.GetSpan( this._view.TextSnapshot );

                // Spans outside the formatted lines give no geometry and get no marker; a later
                // layout change draws them once they are shown.
                if ( this._view.TextViewLines.GetMarkerGeometry( span ) is { } geometry )
                {
                    // A bar two pixels high, as wide as the text, whose top sits one pixel above
                    // the text's bottom edge, so it straddles that edge.
                    var marker = new Border { Width = geometry.Bounds.Width, Height = 2, Background = _markerBrush };
                    Canvas.SetLeft( marker, geometry.Bounds.Left );
                    Canvas.SetTop( marker, geometry.Bounds.Bottom - 1 );
                    this._layer.AddAdornment( AdornmentPositioningBehavior.TextRelative, span, null, marker, null );
                }
            }
        }
    }

    /// <summary>
    /// Gives each code editor view that opens a file its marker layer, and hands the layer to the text marker manager.
    /// </summary>
    [Export( typeof(IWpfTextViewCreationListener) )]
    [ContentType( "CSharp" )]
    [ContentType( "Basic" )]
    [TextViewRole( PredefinedTextViewRoles.Document )]
    internal sealed class TextViewCreationListener : IWpfTextViewCreationListener
    {
        /// <summary>
        /// The field carries the export of the adornment layer, ordered after the text layer; its
        /// value is not used here.
        /// </summary>
        [Export]
        [Name( TextMarkerLayer.LayerName )]
        [Order( After = PredefinedAdornmentLayers.Text )]
        internal AdornmentLayerDefinition? MarkerLayerDefinition;

        /// <summary>
        /// One processor serves every view this listener is told of.
        /// </summary>
        private readonly TextViewProcessor _processor = new();

        [OwnImport]
        private AsyncRef<ICodeParsingService> CodeParsingService { get; set; }

        public void TextViewCreated( IWpfTextView textView )
        {
            // The file path comes from the buffer's document, so views without one get no layer.
            if ( !textView.TextBuffer.Properties.TryGetProperty( typeof(ITextDocument), out ITextDocument document ) )
            {
                return;
            }

            // TextViewCreated returns at once; the layer is made only after the parsing service is
            // obtained, and is not enabled here.
            _ = ThreadHelper.JoinableTaskFactory.RunAsync(
                async () =>
                {
                    var codeParsingService = await this.CodeParsingService.GetValueAsync( ApplicationClosingCancellation.Token );
                    await this._processor.OnTextViewCreatedAsync( document.FilePath, new TextMarkerLayer( textView, codeParsingService ) );
                } );
        }
    }
}
