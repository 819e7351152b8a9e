using System;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Settings.ErrorHandling;

namespace PostSharp.VisualStudio.Abstractions.Utils
{
	/// <summary>
	///     Utility class for working with exceptions.
	/// </summary>
	public static class BackgroundTaskHelper
	{
		/// <summary>
		///     Runs the specified action on a background thread, reporting any exceptions
		///     to the <see cref="ExceptionHandler"/>.
		/// </summary>
		/// <param name="action"></param>
		public static void Execute( Action action )
		{
			#pragma warning disable VSTHRD110
			// The task is not awaited; exceptions are caught inside it so none is left unobserved,
			// and the caller cannot wait for completion.
			Task.Run(delegate
			{
				try {
					action();
				} catch (Exception ex) {
					ExceptionHandler.OnException(ex);
				}
			});
		}
	}
}
