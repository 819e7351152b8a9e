/*
 * Decides which RPC exceptions get logged as errors and reported through the backstage exception
 * reporter. Cancellations are only logged as warnings.
 */
using System;
using System.Threading.Tasks;
using Metalama.Backstage.Diagnostics;
using Metalama.Backstage.Extensibility;
using Metalama.Backstage.Telemetry;
using Metalama.Framework.DesignTime.Rpc;

namespace PostSharp.VisualStudio.Abstractions.Services.Rpc
{
    internal class VsxRpcExceptionHandler : IRpcExceptionHandler
    {
        /// <summary>
        /// Cancellation is never reported. An AggregateException is judged by its first inner
        /// exception, recursively, so one that wraps an OperationCanceledException is also ignored.
        /// An AggregateException with no inner exception counts as a real failure.
        /// </summary>
        internal static bool MustHandle(Exception e)
            => e switch
            {
                OperationCanceledException => false, // Task is cancelled.
                AggregateException ae when ae.InnerException != null => MustHandle(ae.InnerException),
                _ => true
            };

        /// <inheritdoc />
        public void OnException(Exception e, ILogger logger)
        {
            if (MustHandle(e))
            {
                logger.Error?.Log(e.ToString());
                BackstageServiceFactory.ServiceProvider.GetBackstageService<IExceptionReporter>()
                    ?.ReportException(e);
            }
            else
            {
                logger.Warning?.Log("Got an acceptable exception " + e.GetType().Name + ".");
            }
        }
    }
}
