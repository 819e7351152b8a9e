using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Text.Editor;
using PostSharp.VisualStudio.SollaRen.Services.QuickAction;

namespace PostSharp.VisualStudio.SollaRen.Services
{
    /// <summary>
    /// Adds an aspect, chosen by the user among the eligible ones, to the declaration under the caret.
    /// </summary>
    public interface IAddAspectService
    {
        bool CanAddAspectToCaretPosition( IWpfTextView view, RoslynDocumentInfo documentContext );

        Task<QuickActionContext> CreateQuickActionContextAsync( IWpfTextView view, RoslynDocumentInfo documentContext, QuickActionEvaluationCache cache, CancellationToken cancellationToken );

        Task AddAspectToCaretPositionAsync( IWpfTextView view, RoslynDocumentInfo documentContext, CancellationToken cancellationToken );
    }
}
