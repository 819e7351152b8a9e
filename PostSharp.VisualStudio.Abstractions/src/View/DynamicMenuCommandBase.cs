using System;
using System.ComponentModel.Design;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;

namespace PostSharp.VisualStudio.Abstractions.View
{
	/// <summary>
	/// Super-class of commands whose state (visible, enabled, checked) is computed each time the IDE
	/// queries it.
	/// </summary>
	public abstract class DynamicMenuCommandBase : MenuCommandBase
	{
		protected DynamicMenuCommandBase(CommandID commandId) : base(commandId)
		{
		}

		/// <inheritdoc />
		protected sealed override MenuCommand CreateMenuCommand(CommandID commandId)
			=> new OleMenuCommand(this.OnInvoked, null, this.OnBeforeStatusQueried, commandId);

		/// <summary>
		/// Defines the behavior of the command upon activation. The sender is the IDE's menu command.
		/// </summary>
		protected abstract void OnInvoked(object sender, EventArgs e);

		/// <summary>
		/// Updates the state of the command before the IDE shows it. The sender is the IDE's menu command.
		/// </summary>
		protected abstract void OnBeforeStatusQueried(object sender, EventArgs e);
	}

	/// <summary>
	/// Super-class of dynamic commands that are defined by an asynchronous task.
	/// </summary>
	public abstract class AsyncDynamicMenuCommandBase : DynamicMenuCommandBase
	{
		protected AsyncDynamicMenuCommandBase(CommandID commandId) : base(commandId)
		{
		}

		/// <inheritdoc />
		protected sealed override async void OnInvoked(object sender, EventArgs e)
		{
			try
			{
				await this.OnInvokedAsync(sender, e, PostSharp.Settings.ApplicationClosingCancellation.Token);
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
		protected abstract Task OnInvokedAsync(object sender, EventArgs e, CancellationToken cancellationToken);
	}
}
