using Microsoft.VisualStudio.Shell;
using PostSharp.Patterns.Threading;
using System.ComponentModel.Design;

namespace PostSharp.VisualStudio.Abstractions.View
{
	/// <summary>
	/// Summarizes <see cref="MenuCommand"/>.
	/// </summary>
	[Immutable]
	public abstract class MenuCommandBase
	{
		private readonly MenuCommand _menuCommand;

		protected MenuCommandBase(CommandID commandId)
		{
			// The abstract factory is called from the base constructor, so an override runs before
			// the derived constructor body and must not depend on derived fields set there.
			this._menuCommand = this.CreateMenuCommand(commandId);
		}


		protected abstract MenuCommand CreateMenuCommand(CommandID commandId);


        /// <summary>
        ///  Gets or sets a value indicating whether the command is visible.
        /// </summary>
        public bool Visible
		{
			get { return this._menuCommand.Visible; }
			set { this._menuCommand.Visible = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether the command is enabled.
		/// </summary>
		public bool Enabled
		{
			get { return this._menuCommand.Enabled; }
			set { this._menuCommand.Enabled = value; }
		}

		/// <summary>
		/// Adds the command to a menu command service.
		/// </summary>
		public void Register(OleMenuCommandService mcs)
		{
			// The same wrapped command instance is added each time this is called.
			mcs.AddCommand(this._menuCommand);
		}
	}
}
