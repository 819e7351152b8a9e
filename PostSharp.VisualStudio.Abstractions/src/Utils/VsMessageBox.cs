using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.Settings.Profiling;
using PostSharp.Sdk.Backstage;
using PostSharp.VisualStudio.Abstractions.Threading;

namespace PostSharp.VisualStudio.Abstractions.Utils
{
    public static class VsMessageBox
    {
        /// <summary>
        /// Dispatched to the editor's UI thread and excluded from thread monitoring; callers may
        /// call from any thread.
        /// </summary>
        [DispatchToVsThread]
        [NoThreadMonitoring]
        private static void Show(string message, string title, OLEMSGICON icon)
        {
            var serviceProvider = ServiceProvider.GlobalProvider;
            // With no global service provider, for example before the shell is ready, the message
            // is only traced and no dialog appears.
            if (serviceProvider == null)
            {
                TraceUtility.TraceWarning($"Global service provider is not available to show {icon} message \"{message}\" with title \"{title}\".");
                return;
            }

            // Shows a dialog with a single OK button as its default.
            VsShellUtilities.ShowMessageBox(serviceProvider, message, title, icon, OLEMSGBUTTON.OLEMSGBUTTON_OK, OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
        }

        /// <remarks>
        /// This method is SIC because <see cref="IBackstageService.ShowMessageBoxAsync"/> does not offer the functionality
        /// to display message box without buttons (cancel or ok).
        /// </remarks>
        public static void ShowWarning(string message, string title)
        {
            Show(message, title, OLEMSGICON.OLEMSGICON_WARNING);
        }

        /// <remarks>
        /// This method is SIC because <see cref="IBackstageService.ShowMessageBoxAsync"/> does not offer the functionality
        /// to display message box without buttons (cancel or ok).
        /// </remarks>
        public static void ShowCritical(string message, string title)
        {
            Show(message, title, OLEMSGICON.OLEMSGICON_CRITICAL);
        }

        /// <summary>
        /// Informs the user; the callers give the title first.
        /// </summary>
        public static void ShowInfo(string title, string message)
        {
            Show(message, title, OLEMSGICON.OLEMSGICON_INFO);
        }
    }
}
