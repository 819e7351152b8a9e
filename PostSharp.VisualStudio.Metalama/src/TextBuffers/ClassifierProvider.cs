/*
 * Registers with the editor as a classifier provider for C# buffers and returns the per-buffer
 * services object as the classifier.
 */
using Metalama.Framework.DesignTime.Contracts;
using Metalama.Framework.DesignTime.Contracts.EntryPoint;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;

namespace PostSharp.VisualStudio.Metalama.TextBuffers
{
    [Export( typeof( IClassifierProvider ) )]
    [ContentType( "CSharp" )]
    internal sealed class ClassifierProvider : BaseTextBufferServiceProvider, IClassifierProvider
    {
        /// <summary>
        /// Runs once, before the type is first used, so Metalama's module is initialized before any
        /// classifier is requested.
        /// </summary>
        static ClassifierProvider()
        {
            MetalamaModule.EnsureInitialized();
        }

        IClassifier IClassifierProvider.GetClassifier( ITextBuffer textBuffer )
        {
            return this.GetServices( textBuffer );
        }
    }
}
