/*
 * Exports to the editor, for C# buffers, a QuickInfo source that is the buffer's shared services
 * object, the same one that classifies the buffer.
 */
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;

namespace PostSharp.VisualStudio.Metalama.TextBuffers
{
    [Export( typeof(IAsyncQuickInfoSourceProvider) )]
    [Name( "Metalama QuickInfo" )]
    [ContentType( "CSharp" )]
    internal sealed class QuickInfoSourceProvider : BaseTextBufferServiceProvider, IAsyncQuickInfoSourceProvider
    {
        /// <summary>
        /// The static constructor initializes the module before MEF can use any instance of this
        /// provider.
        /// </summary>
        static QuickInfoSourceProvider()
        {
            MetalamaModule.EnsureInitialized();
        }

        /// <summary>
        /// The QuickInfo source is the per-buffer services object that the classifier also is.
        /// </summary>
        IAsyncQuickInfoSource IAsyncQuickInfoSourceProvider.TryCreateQuickInfoSource( ITextBuffer textBuffer )
        {
            // Returns the existing per-buffer object rather than a new source, so QuickInfo reuses
            // its state and classifications.
            return this.GetServices( textBuffer );
        }
    }
}
