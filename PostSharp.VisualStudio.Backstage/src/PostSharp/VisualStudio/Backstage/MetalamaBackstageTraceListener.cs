/*
 * Forwards trace messages from the PostSharp settings trace sink to a Metalama backstage logger.
 * Information goes to the Trace level, warnings to Warning and errors to Error.
 */
using Metalama.Backstage.Diagnostics;
using Metalama.Backstage.Extensibility;

#pragma warning disable CS0618

namespace PostSharp.VisualStudio.Backstage
{
    internal class MetalamaBackstageTraceListener : Settings.TraceSink
    {
        private readonly ILogger _logger;

        public MetalamaBackstageTraceListener()
        {
            // The logger is obtained once, when the instance is built, from the shared backstage
            // service provider, and is reused for every message.
            _logger = BackstageServiceFactory
                .ServiceProvider.GetLoggerFactory()
                .GetLogger("MetalamaBackstageTraceListener");
        }

        public override void TraceInformation(string message)
        {
            _logger.Trace?.Log(message);
        }


        public override void TraceInformation(string format, params object[] args)
        {
            // Because ?. short-circuits the whole call, string.Format runs only when Trace is
            // non-null, so a skipped message costs no formatting.
            _logger.Trace?.Log(string.Format(format, args));
        }


        public override void TraceWarning(string format, params object[] args)
        {
            _logger.Warning?.Log(string.Format(format, args));
        }


        public override void TraceError(string format, params object[] args)
        {
            _logger.Error?.Log(string.Format(format, args));
        }
    }
}
