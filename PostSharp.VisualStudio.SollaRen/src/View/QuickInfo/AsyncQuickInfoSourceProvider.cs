using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.SollaRen.View.QuickInfo;

[Export(typeof(IAsyncQuickInfoSourceProvider))]
[Name("PostSharp QuickInfo Source")]
[Order(After = "default")]
[Order(After = "ReSharperQuickInfo")]
[ContentType("CSharp")]
[ContentType("Basic")]
[Immutable]
public class AsyncQuickInfoSourceProvider : IAsyncQuickInfoSourceProvider
{
    [Reference]
    private readonly AsyncQuickInfoSource _source = new AsyncQuickInfoSource();

    /// <summary>
    /// Runs before the first instance is built, so module initialization precedes creation of the
    /// shared source.
    /// </summary>
    static AsyncQuickInfoSourceProvider()
    {
        SollaRenModule.EnsureInitialized();
    }

    public IAsyncQuickInfoSource TryCreateQuickInfoSource(ITextBuffer textBuffer)
    {
        // The buffer is ignored, so every buffer gets this provider's single source.
        return _source;
    }
}
