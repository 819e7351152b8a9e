using PostSharp.Settings.ErrorHandling;
using PostSharp.VisualStudio.Abstractions.Utils;

namespace PostSharp.VisualStudio.Package.Utils
{
    /// <summary>
    /// Shows the user the exceptions that the error handler reports as viewable.
    /// </summary>
    internal static class UserViewableExceptionWarning
    {
        public static void OnShowUserViewableException( object? sender, UserViewableExceptionEventArgs e )
            => VsMessageBox.ShowWarning( e.Exception.Message, "Visual Studio Tools for Metalama and PostSharp" );
    }
}
