/*
 * Sends an exception to the backstage exception reporter and to an error log, without letting the
 * reporting step throw. It also decides which exceptions are worth reporting.
 */
using System;
using System.Runtime.CompilerServices;
using Metalama.Backstage.Diagnostics;
using Metalama.Backstage.Extensibility;
using Metalama.Backstage.Telemetry;
using PostSharp.Settings.Abstractions;

namespace PostSharp.Settings.Metalama.ExceptionHandling
{
    internal class MetalamaExceptionPackager : IExceptionPackager
    {
        public void ReportException( Exception exception, AbstractExceptionReportingKind reportKind = default )
        {
            // Telemetry

            try
            {
                // Any failure from here on is swallowed by the catch below. A null reporter, or a
                // null Error level on the logger, skips just that step.
                var exceptionReporter = BackstageServiceFactory.ServiceProvider.GetBackstageService<IExceptionReporter>();

                exceptionReporter?.ReportException( exception );

                // The logger category is the report kind's enum name with "s" appended. With the
                // default argument, that is the name of the enum's zero value.
                var logger = BackstageServiceFactory.ServiceProvider.GetLoggerFactory().GetLogger( reportKind + "s" );

                logger.Error?.Log( exception.ToString() );
            }
            catch
            {
                // Let's not crash
            }
        }

        public bool ShouldReportException( Exception exception )
        {
            // Cancellations, including subclasses of OperationCanceledException, return false. The
            // aggregate arm defers to the InnerException, and everything else is reported.
            return exception switch
            {
                OperationCanceledException => false,
                AggregateException { InnerExceptions: { Count: 0 } } when exception.InnerException != null => this.ShouldReportException( exception.InnerException ),
                _ => true
            };
        }
    }
}
