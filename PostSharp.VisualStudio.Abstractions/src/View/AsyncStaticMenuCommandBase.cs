using System;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Abstractions.View
{
    /// <summary>
    /// Super-class of commands that are defined by an ascychronous task.
    /// </summary>
	public abstract class AsyncStaticMenuCommandBase : StaticMenuCommandBase
    {
        protected AsyncStaticMenuCommandBase(System.ComponentModel.Design.CommandID commandId) : base(commandId)
        {
        }

        /// <inheritdoc />
        protected sealed override async void OnInvoked()
        {
            // Async void means exceptions from the task are not observed by the caller, so they go
            // to the exception handler; the token passed is the one signalled when the application
            // closes.
            try
            {
                await this.OnInvokedAsync(PostSharp.Settings.ApplicationClosingCancellation.Token);
            }
            catch (Exception exception)
            {
                PostSharp.Settings.ErrorHandling.ExceptionHandler.OnException(exception);
            }
        }

        /// <summary>
        /// Defines the behavior of the command upon activation.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token marking the moment when the extension is deactivated.</param>
        protected abstract Task OnInvokedAsync(CancellationToken cancellationToken);
	}
}
