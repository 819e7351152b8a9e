/*
 * Sets up backstage services once, from a static constructor, then gives the design-time entry
 * point manager a trace logger if tracing is available.
 */
using Metalama.Backstage.Diagnostics;
using Metalama.Backstage.Extensibility;
using PostSharp.VisualStudio.Backstage;

namespace PostSharp.VisualStudio.Metalama
{
    static class MetalamaModule
    {
        static MetalamaModule()
        {
            VsxBackstageInitializer.Initialize( "MetalamaModule" );
            var logFactory = BackstageServiceFactory.ServiceProvider.GetLoggerFactory();

            var logger = logFactory.GetLogger( "DesignTimeEntryPointManager" );

            // When Trace is null, no logger is passed to the entry point manager.
            if ( logger.Trace != null )
            {
                global::Metalama.Framework.DesignTime.Contracts.EntryPoint.DesignTimeEntryPointManager.Instance.SetLogger( logger.Trace.Log );
            }
        }

        // This method doesn't do anything, but forces the class constructor to execute.
        public static void EnsureInitialized()
        {

        }
    }
}
