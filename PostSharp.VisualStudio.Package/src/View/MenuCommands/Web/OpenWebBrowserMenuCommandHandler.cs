/*
 * Holds a URL, campaign and optional query string fixed at construction, and passes all three to
 * WebBrowser.OpenUrl when a menu command invokes it.
 */
using PostSharp.VisualStudio.Abstractions;
using PostSharp.Patterns.Model;
using PostSharp.Aspects.Advices;
using PostSharp.VisualStudio.Abstractions.View;
using PostSharp.Settings.Utilities;
using PostSharp.Settings.Profiling;

namespace PostSharp.VisualStudio.Package.View.MenuCommands.Web
{
    [Aggregatable]
    [PostSharp.Patterns.Threading.Immutable]
    public sealed class OpenWebBrowserMenuCommandHandler
    {
        private readonly string _url;
        private readonly string _queryStringParameters;
        private readonly string _campaign;

        /// <summary>
        /// queryStringParameters defaults to null and is stored as given, so OpenUrl can receive
        /// null.
        /// </summary>
        public OpenWebBrowserMenuCommandHandler( string url, string campaign, string queryStringParameters = null )
        {
            this._url = url;
            this._queryStringParameters = queryStringParameters;
            this._campaign = campaign;
        }

        [MainThreadPerformanceMonitorAspect]
        public void OnOpenWebBrowserCommandInvoked()
        {
            // Nothing changes between calls, so each invocation passes the same three values.
            WebBrowser.OpenUrl( this._url, this._campaign, this._queryStringParameters );
        }
    }
}
