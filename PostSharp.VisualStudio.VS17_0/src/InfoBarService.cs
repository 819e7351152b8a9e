/*
 * Shows Visual Studio info bars in the main window and closes them by category. Showing a bar
 * first closes any bars already recorded under the same category. It then builds a model from the
 * message, icon and actions, and creates the element through the factory. An Events sink is hooked
 * to the element, the element is added to the main window's host, and the element is recorded
 * against its category. The Events sink runs the clicked action's delegate and unadvises itself
 * when the bar closes.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Model.InfoBars;
using PostSharp.VisualStudio.Abstractions.Services;

namespace PostSharp.VisualStudio.VS17_0;

[ThreadAffine]
[OwnExport( typeof(IInfoBarService) )]
internal class InfoBarService : IInfoBarService, IThreadAffineService
{
    /// <summary>
    /// Maps each shown info bar element to the category it was shown under, so CloseInfoBars can
    /// find every element of a category.
    /// </summary>
    [Child( ItemsRelationship = RelationshipKind.Reference )]
    private AdvisableDictionary<IVsInfoBarUIElement, Guid> _openedInfoBars = new();

    [Import]
    private AsyncRef<IVsShell> Shell { get; set; }

    [Import]
    private AsyncRef<IVsInfoBarUIFactory> InfoBarFactory { get; set; }

    public ValueTask ShowInfoBarAsync( string message, Guid category, CancellationToken cancellationToken, params InfoBarAction[] actions )
    {
        // Uses the error icon when the caller gives none.
        return this.ShowInfoBarAsync( message, category, InfoBarIcon.Error, cancellationToken, actions );
    }

    public async ValueTask ShowInfoBarAsync(
        string message,
        Guid category,
        InfoBarIcon icon,
        CancellationToken cancellationToken,
        params InfoBarAction[] actions )
    {
        // Only Warning gets its own image; Error and any other value fall back to the error image.
        var imageMoniker = icon switch
        {
            InfoBarIcon.Error => KnownMonikers.StatusError,
            InfoBarIcon.Warning => KnownMonikers.StatusWarning,
            _ => KnownMonikers.StatusError
        };

        var shell = await this.Shell.GetValueAsync( cancellationToken );

        // Close existing infobars for this category.
        this.CloseInfoBars( category );

        // The main window's info bar host comes from a shell property and is cast to
        // IVsInfoBarHost.
        shell.GetProperty( (int) __VSSPROPID7.VSSPROPID_MainWindowInfoBarHost, out var ppvar );
        var frame = (IVsInfoBarHost) ppvar;

        // Each InfoBarAction is passed as the item's context so OnActionItemClicked can cast it
        // back. An unknown kind throws here, after the category's old bars are already closed and
        // before any new bar is created.
        var vsActions = actions.Select( a =>
            {
                InfoBarActionItem vsAction = a.Kind switch
                {
                    InfoBarActionKind.Button => new InfoBarButton( a.Title, a ),
                    InfoBarActionKind.Hyperlink => new InfoBarHyperlink( a.Title, a ),
                    _ => throw new ArgumentOutOfRangeException()
                };

                return vsAction;
            } )
            .ToArray();

        var model = new InfoBarModel( message, vsActions, imageMoniker, isCloseButtonVisible: true );
        var factory = await this.InfoBarFactory.GetValueAsync( cancellationToken );
        var infoBarElement = factory.CreateInfoBar( model );

        var events = new Events( infoBarElement );
        infoBarElement.Advise( events, out var cookie );
        // The cookie exists only once Advise returns, so it is set afterwards for OnClosed to
        // unadvise with.
        events.Cookie = cookie;

        frame.AddInfoBar( infoBarElement );

        this._openedInfoBars.Add( infoBarElement, category );
    }

    public void CloseInfoBars( Guid category )
    {
        foreach ( var entry in this._openedInfoBars )
        {
            if ( entry.Value == category )
            {
                entry.Key.Close();
            }
        }
    }

    [ThreadAffine]
    private class Events : IVsInfoBarUIEvents
    {
        private readonly IVsInfoBarUIElement _parent;

        public Events( IVsInfoBarUIElement parent )
        {
            this._parent = parent;
        }

        public uint Cookie { get; set; }

        void IVsInfoBarUIEvents.OnClosed( IVsInfoBarUIElement infoBarUiElement )
        {
            // Detaches this sink using the cookie stored after Advise.
            infoBarUiElement.Unadvise( this.Cookie );
        }

        void IVsInfoBarUIEvents.OnActionItemClicked( IVsInfoBarUIElement infoBarUiElement, IVsInfoBarActionItem actionItem )
        {
            // The context is the InfoBarAction given when the button or hyperlink was built.
            InfoBarAction action = (InfoBarAction) actionItem.ActionContext;
            action.Action();

            if ( action.CloseOnClick )
            {
                this._parent.Close();
            }
        }
    }
}
