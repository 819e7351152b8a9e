using System.ComponentModel.Design;
using PostSharp.Patterns.Model;
using PostSharp.Settings;
using PostSharp.Settings.Profiling;

namespace PostSharp.VisualStudio.Abstractions.View
{
	/// <summary>
	/// Summarizes <see cref="StaticMenuCommandBase"/>.
	/// </summary>
	/// <remarks>
	/// You may need another superclass if you have object state that may vary between usages that cannot be passed as an argument to <see cref="OnInvoked"/>.
	/// </remarks>
	public abstract class StaticMenuCommandBase : MenuCommandBase
	{
		protected StaticMenuCommandBase(CommandID commandId) : base(commandId)
		{
		}

        /// <inheritdoc />
#pragma warning disable SA1009 // Closing parenthesis should be spaced correctly
        protected sealed override MenuCommand CreateMenuCommand(CommandID commandId)
        => new MenuCommand(
			(_, _) => this.OnInvoked(),
			commandId);
#pragma warning restore SA1009 // Closing parenthesis should be spaced correctly

        /// <summary>
        /// Defines the behavior of the command upon activation.
        /// </summary>
        /// <remarks>
        /// Typically, an override acquires an object by invoking a <c>XxData</c> method on data environment object, and then calls a method on the data object 
        /// that acts on the user selection.
        /// Commands that act on building tasks are typically implemented like this
        /// </remarks>
        protected abstract void OnInvoked();
	}
}
