/*
 * Wraps two IDE event subscriptions in EventsCookie objects: each Advise method subscribes the
 * sink, then hands the cookie number it received, along with a function that unsubscribes that
 * number, to a new cookie.
 */
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Settings.ErrorHandling;

namespace PostSharp.VisualStudio.Abstractions.Utils
{
    /// <summary>
    /// Subscribes to the IDE's solution events; disposing the returned cookie unsubscribes.
    /// </summary>
    public static class SolutionEventsExtensions
    {
        /// <summary>
        /// Only gives EventsCookie a constructor that can be called from here; it adds no members.
        /// </summary>
        private sealed class Cookie : EventsCookie
        {
            public Cookie( uint cookie, System.Func<uint, int> unadvise ) : base( cookie, unadvise ) { }
        }

        public static EventsCookie AdviseSolutionEvents( this IVsSolution solution, IVsSolutionEvents sink )
        {
            // The HRESULT goes to ExceptionHandler.ThrowOnFailure with the call's name, before any
            // cookie is built.
            ExceptionHandler.ThrowOnFailure( solution.AdviseSolutionEvents( sink, out var cookie ), "IVsSolution.AdviseSolutionEvents" );

            return new Cookie( cookie, solution.UnadviseSolutionEvents );
        }

        public static EventsCookie AdviseUpdateSolutionEvents4( this IVsSolutionBuildManager5 buildManager, IVsUpdateSolutionEvents4 sink )
        {
            buildManager.AdviseUpdateSolutionEvents4( sink, out var cookie );

            // The lambda adapts the unsubscribe call to the Func<uint, int> that the cookie takes,
            // always giving 0.
            return new Cookie( cookie, c =>
            {
                buildManager.UnadviseUpdateSolutionEvents4( c );
                return 0;
            } );
        }
    }
}
