/*
 * Moves to the IDE's main thread, then has the package show the tool window of type T; both awaits
 * stop when the application closes.
 */
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using PostSharp.Settings;
using PostSharp.VisualStudio.Abstractions.Services;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;

namespace PostSharp.VisualStudio.Package
{
    /// <summary>
    /// Shows the tool windows that <see cref="CommonPackage"/> registers, creating them on first use.
    /// </summary>
    [OwnExport( typeof(IToolWindowManager) )]
    internal sealed class ToolWindowManager : IToolWindowManager
    {
        public async Task ShowToolWindowAsync<T>() where T : ToolWindowPane
        {
            // Done first so the package call below runs on the main thread.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync( ApplicationClosingCancellation.Token );
            // Instance id 0 with create set to true gives one window per type, made if absent.
            await CommonPackage.Instance!.ShowToolWindowAsync( typeof(T), 0, true, ApplicationClosingCancellation.Token );
        }
    }
}
