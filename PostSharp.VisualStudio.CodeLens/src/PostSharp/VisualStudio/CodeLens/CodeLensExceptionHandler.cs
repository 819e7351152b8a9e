/*
 * Sorts exceptions into real failures, which are logged as errors and sent to the backstage
 * exception reporter, and cancellations, which only get a warning.
 */
using Metalama.Backstage.Diagnostics;
using Metalama.Backstage.Extensibility;
using Metalama.Backstage.Telemetry;
using System;

namespace PostSharp.VisualStudio.CodeLens;

internal static class CodeLensExceptionHandler
{
    /// <summary>
    /// Cancellation is treated as expected, and an AggregateException is judged by its first inner
    /// exception, recursively; an aggregate with no inner exception counts as a failure.
    /// </summary>
    private static bool MustHandle( Exception e )
        => e switch
        {
            OperationCanceledException _ => false,
            AggregateException aggregateException when aggregateException.InnerException != null => MustHandle( aggregateException.InnerException ),
            _ => true
        };

    public static void OnException( Exception e, ILogger logger )
    {
        if (MustHandle( e ))
        {
            logger.Error?.Log( e.ToString() );

            // Report the exception.
            BackstageServiceFactory.ServiceProvider.GetBackstageService<IExceptionReporter>()?.ReportException( e );
        }
        else
        {
            logger.Warning?.Log( $"Got an acceptable exception {e.GetType().Name}." );
        }
    }
}
