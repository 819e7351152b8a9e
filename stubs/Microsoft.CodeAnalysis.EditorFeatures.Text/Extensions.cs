// Small working replacement, written from its callers, of the IDE's Roslyn editor text integration
// (Microsoft.CodeAnalysis.Text.Extensions): an editor buffer is seen by Roslyn through one text container per
// buffer, and a workspace that opened a document on that container gives the document of a snapshot.
using System;
using Microsoft.VisualStudio.Text;

namespace Microsoft.CodeAnalysis.Text
{
    public static class Extensions
    {
        /// <summary>The text container of the buffer; the same one each time.</summary>
        public static SourceTextContainer AsTextContainer( this ITextBuffer buffer )
            => buffer.Properties.GetOrCreateSingletonProperty( typeof(TextBufferContainer), () => new TextBufferContainer( buffer ) );

        /// <summary>
        /// The document that a workspace has open on the buffer of the snapshot, with the text of the snapshot;
        /// null when no workspace has it open.
        /// </summary>
        public static Document? GetOpenDocumentInCurrentContextWithChanges( this ITextSnapshot snapshot )
        {
            var container = snapshot.TextBuffer.AsTextContainer();

            if ( !Workspace.TryGetWorkspace( container, out var workspace ) || workspace.GetDocumentIdInCurrentContext( container ) is not { } documentId )
            {
                return null;
            }

            var solution = workspace.CurrentSolution;

            return solution.ContainsDocument( documentId )
                ? solution.WithDocumentText( documentId, SourceText.From( snapshot.GetText() ), PreservationMode.PreserveIdentity ).GetDocument( documentId )
                : null;
        }

        private sealed class TextBufferContainer : SourceTextContainer
        {
            private readonly ITextBuffer _buffer;

            public TextBufferContainer( ITextBuffer buffer )
            {
                this._buffer = buffer;
                buffer.Changed += this.OnBufferChanged;
            }

            public override SourceText CurrentText => SourceText.From( this._buffer.CurrentSnapshot.GetText() );

            public override event EventHandler<TextChangeEventArgs>? TextChanged;

            private void OnBufferChanged( object sender, TextContentChangedEventArgs e )
                => this.TextChanged?.Invoke( this, new TextChangeEventArgs( SourceText.From( e.Before.GetText() ), SourceText.From( e.After.GetText() ) ) );
        }
    }
}
