using Metalama.Backstage.Diagnostics;
using Metalama.Backstage.Extensibility;
using Metalama.Backstage.Telemetry;
using Metalama.Framework.DesignTime.Rpc;
using System;

namespace PostSharp.VisualStudio.Package.Rpc;

/// <summary>
/// Customizes the behavior of RPC exceptions.
/// </summary>
internal class VsxRpcExceptionHandler : IRpcExceptionHandler
{
    /// <summary>
    /// Cancellations, including those wrapped in an AggregateException's first inner exception, are
    /// expected and not reported.
    /// </summary>
    private static bool MustHandle( Exception e ) =>
        e switch
        {
            OperationCanceledException => false,
            AggregateException ae when ae.InnerException != null => MustHandle( ae.InnerException ), // If an exception was wrapped in an aggregate, this exception should be ignored.
            _ => true
        };

    public void OnException( Exception e, ILogger logger, bool isDisposing )
    {
        if ( MustHandle( e ) )
        {
            logger.Error?.Log( e.ToString() );

            // Reporting is skipped when no exception reporter service is registered.
            BackstageServiceFactory.ServiceProvider.GetBackstageService<IExceptionReporter>()?.ReportException( e, ExceptionReportingKind.Default );
        }
        else
        {
            logger.Warning?.Log( $"Got an acceptable exception {e.GetType().Name}." );
        }
    }
}
