/*
 * Extension that binds a menu command to a command service by having the command register itself.
 */
using Microsoft.VisualStudio.Shell;
using PostSharp.VisualStudio.Abstractions.View;

namespace PostSharp.VisualStudio.Abstractions.Utils
{
	public static class OleMenuCommandServiceExtensions
	{
		public static void BindCommand( this OleMenuCommandService mcs, MenuCommandBase menuCommand )
		{
			menuCommand.Register(mcs);
		}
	}
}
