/*
 * Shows a message as an info bar in the Visual Studio main window, with one button per supplied
 * action. Before adding a new bar, ShowInfoBarAsync closes every bar it has tracked, so earlier
 * messages are replaced rather than stacked. Each bar gets its own Events sink, which receives the
 * cookie after Advise and uses it to unsubscribe when the bar closes.
 */
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Constraints;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Diagnostics;
using PostSharp.VisualStudio.Abstractions.Model.InfoBars;
using PostSharp.VisualStudio.Abstractions.Services;
using System;
using System.ComponentModel.Design;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Package.Package
{
    [ThreadAffine]
    class InfoBarService : IInfoBarService, IThreadAffineService
    {
        /// <summary>
        /// Holds each bar this service has shown, so that the next call can close it.
        /// </summary>
        [Child(ItemsRelationship = RelationshipKind.Reference)]
        private readonly AdvisableHashSet<IVsInfoBarUIElement> _openInfoBars = new AdvisableHashSet<IVsInfoBarUIElement>();

        [Import]
        private AsyncRef<IVsShell> Shell { get; set; }

        [Import]
        private AsyncRef<IVsInfoBarUIFactory> InfoBarFactory { get; set; }

        public async ValueTask ShowInfoBarAsync(
            string message,
            CancellationToken cancellationToken,
            params InfoBarAction[] actions)
        {
            // Both services are resolved through AsyncRef, and the token can cancel either wait.
            var shell = await Shell.GetValueAsync(cancellationToken);

            foreach (var infoBarUIElement in _openInfoBars)
                infoBarUIElement.Close();

            shell.GetProperty((int)__VSSPROPID7.VSSPROPID_MainWindowInfoBarHost, out var infoBarHost);

            // Each action becomes its button's context, which lets OnActionItemClicked get it back
            // without a lookup table.
            InfoBarButton[] buttons = actions
                .Select(a => new InfoBarButton(a.Title, context: a))
                .ToArray();

            InfoBarModel infoBarModel = new InfoBarModel(message, buttons, image: KnownMonikers.StatusError,
                isCloseButtonVisible: true);

            var infoBarUIElement = (await InfoBarFactory.GetValueAsync(cancellationToken)).CreateInfoBar(infoBarModel);
            var events = new Events(infoBarUIElement);
            // The cookie exists only after Advise returns, so it is assigned to the sink
            // afterwards.
            infoBarUIElement.Advise(events, out var cookie);
            events.Cookie = cookie;

            ((IVsInfoBarHost)infoBarHost).AddInfoBar(infoBarUIElement);

            _openInfoBars.Add(infoBarUIElement);
        }

        [ThreadAffine]
        private class Events : IVsInfoBarUIEvents
        {
            private readonly IVsInfoBarUIElement _parent;

            public Events(IVsInfoBarUIElement parent)
            {
                _parent = parent;
            }

            public uint Cookie { get; set; }

            void IVsInfoBarUIEvents.OnClosed(IVsInfoBarUIElement infoBarUiElement)
            {
                // The cookie saved after Advise detaches this sink from the closed bar.
                infoBarUiElement.Unadvise(Cookie);
            }

            void IVsInfoBarUIEvents.OnActionItemClicked(IVsInfoBarUIElement infoBarUiElement, IVsInfoBarActionItem actionItem)
            {
                // The cast holds because ShowInfoBarAsync puts an InfoBarAction in every button's
                // context.
                var action = (InfoBarAction)actionItem.ActionContext;
                action.Action();
                // _parent is the bar this sink was created for, which is the one holding the
                // clicked button.
                if (action.CloseOnClick)
                    _parent.Close();
            }
        }
    }
}
