using System;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.SollaRen.Model.Aspects;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickInfo
{
    /// <summary>
    /// Builds the content of the tooltip of an enhanced declaration.
    /// </summary>
    public interface IQuickInfoContentProvider
    {
        /// <param name="dismissSessionAction">Closes the tooltip, when one of its links is followed.</param>
        Task<object> GetQuickInfoContentAsync( EnhancedCodeElement enhancedCodeElement, Action dismissSessionAction, CancellationToken cancellationToken );
    }

    /// <summary>
    /// Goes to a declaration or a place in a file.
    /// </summary>
    public delegate void NavigateCallback( ICodeLocation location );
}
