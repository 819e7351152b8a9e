/*
 * Receives the info bar's UI events and passes them to the owning info bar service. Cookie holds
 * the advise cookie and is used to detach the handler when the bar closes.
 */
using Metalama.Framework.DesignTime.Contracts.EntryPoint;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Metalama.InfoBars
{
    [ThreadAffine]
    internal class InfoBarEvents<T> : IVsInfoBarUIEvents
        where T : class, ICompilerService
    {
        private readonly CompilerSourcedInfoBarService<T> _parent;

        public InfoBarEvents( CompilerSourcedInfoBarService<T> parent )
        {
            this._parent = parent;
        }

        public void OnClosed( IVsInfoBarUIElement infoBarUiElement )
        {
            // Unadvising before notifying the parent stops further events from reaching this
            // handler once the bar is gone.
            infoBarUiElement.Unadvise( this.Cookie );
            this._parent.OnInfoBarClosed();
        }

        public void OnActionItemClicked( IVsInfoBarUIElement infoBarUiElement, IVsInfoBarActionItem actionItem )
        {
            // For the editing bar's hyperlink, the action context is null.
            this._parent.OnActionItemClicked( actionItem.ActionContext );
        }

        public uint Cookie { get; set; }
    }
}
