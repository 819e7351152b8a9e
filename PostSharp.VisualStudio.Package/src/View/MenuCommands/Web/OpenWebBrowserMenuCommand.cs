/*
 * A menu command in the package's command set that opens a web address when invoked, delegating to
 * a child handler holding the URL, campaign and optional query string.
 */
using PostSharp.VisualStudio.Abstractions;
using System.Runtime.CompilerServices;
using PostSharp.Patterns.Model;
using PostSharp.VisualStudio.Abstractions.View;
using PostSharp.Settings.Utilities;
using PostSharp.Settings.Profiling;

namespace PostSharp.VisualStudio.Package.View.MenuCommands.Web
{
    [Aggregatable]
    [PostSharp.Patterns.Threading.Immutable]
    public sealed class OpenWebBrowserMenuCommand : StaticMenuCommandBase
    {
        /// <summary>
        /// This initializer runs before the constructor body, which then replaces the handler with
        /// one built from the constructor's arguments.
        /// </summary>
        [Child] private OpenWebBrowserMenuCommandHandler _handler = new OpenWebBrowserMenuCommandHandler( WebSite.PostSharp, Campaign.Website, Mediums.MenuCommand );

        /// <summary>
        /// commandId is paired with the package command-set GUID to form the command's identity.
        /// </summary>
        public OpenWebBrowserMenuCommand( int commandId, string url, string campaign, string? queryStringParameters = null )
            : base( new System.ComponentModel.Design.CommandID( GuidList.GuidPostSharpPackageCmdSet, commandId ) )
        {
            this._handler = new OpenWebBrowserMenuCommandHandler( url, campaign, queryStringParameters );
        }

        [MainThreadPerformanceMonitorAspect]
        protected override void OnInvoked()
        {
            this._handler.OnOpenWebBrowserCommandInvoked();
        }
    }
}
