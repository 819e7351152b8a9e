using System;
using System.Diagnostics;
using System.Linq;

namespace PostSharp.Settings.Utilities
{
    /// <summary>
    /// Opens the product's web pages in the user's browser, telling the site where the visit comes from.
    /// </summary>
    public static class WebBrowser
    {
        /// <summary>
        /// The address opened for <paramref name="url"/>: the campaign and medium of the visit, then the given query,
        /// are appended to its query string.
        /// </summary>
        public static string GetUrl( string url, string? campaign = null, string? queryStringParameters = null, string? utmMedium = null )
        {
            var parameters = new[]
                {
                    campaign == null ? null : "utm_campaign=" + Uri.EscapeDataString( campaign ),
                    utmMedium == null ? null : "utm_medium=" + Uri.EscapeDataString( utmMedium ),
                    string.IsNullOrEmpty( queryStringParameters ) ? null : queryStringParameters
                }
                .Where( p => p != null )
                .ToList();

            if ( parameters.Count == 0 )
            {
                return url;
            }

            return url + ( url.Contains( "?" ) ? "&" : "?" ) + string.Join( "&", parameters );
        }

        public static void OpenUrl( string url, string? campaign = null, string? queryStringParameters = null, string? utmMedium = null )
            => Process.Start( new ProcessStartInfo( GetUrl( url, campaign, queryStringParameters, utmMedium ) ) { UseShellExecute = true } );
    }

    /// <summary>The web sites of the products.</summary>
    public static class WebSite
    {
        public const string PostSharp = "https://www.vendor.example/postsharp";
    }

    /// <summary>The campaigns that visits from the extension are counted under.</summary>
    public static class Campaign
    {
        public const string Website = "website";
    }

    /// <summary>The parts of the extension that visits come from.</summary>
    public static class Mediums
    {
        public const string MenuCommand = "utm_medium=menu-command";
    }
}
