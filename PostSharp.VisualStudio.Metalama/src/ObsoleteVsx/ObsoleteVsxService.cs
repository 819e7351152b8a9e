/*
 * Auto-started service that, whenever a solution opens, asks the Visual Studio shell whether a
 * package with a fixed GUID is installed and, if so, shows an info bar asking the user to
 * uninstall it. Startup only registers the callback; the check runs asynchronously from it.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Services;
using Microsoft.VisualStudio.Shell.Interop;
using Task = System.Threading.Tasks.Task;

namespace PostSharp.VisualStudio.Metalama.ObsoleteVsx;

[AutoExportService( typeof(IAsyncAutoStartService) ), Shared]
public class
    ObsoleteVsxService : AsyncInitializedObject, IAsyncAutoStartService
{
    [Import( AllowNull = true )] private IWorkspaceStatusService? WorkspaceInfoService { get; set; }
    [Import( AllowNull = true )] private IVsShell? Shell { get; set; }
    [Import( AllowNull = true )] private IInfoBarService? InfoBarService { get; set; }

    public Task StartServiceAsync( CancellationToken cancellationToken )
    {
        // Registration is the only startup work, so the returned task is already complete.
        this.WorkspaceInfoService.RegisterSolutionOpeningAction( this.OnSolutionOpening );

        return Task.CompletedTask;
    }

    private static readonly Guid _infoBarCategory = new( "0f805a6f-fa6c-45ec-9554-333a417084a2" );

    private void OnSolutionOpening()
    {
        CheckObsoleteMetalamaExtensionPresenceAsync();
    }

    private async Task CheckObsoleteMetalamaExtensionPresenceAsync()
    {
        var metalamaExtensionPackageGuid = Guid.Parse( "32e6d4ce-74c3-455d-bf30-34974837018e" );

        // A failing HRESULT becomes an exception here, before the installed flag is read.
        Marshal.ThrowExceptionForHR(
            this.Shell.IsPackageInstalled(
                ref metalamaExtensionPackageGuid,
                out var isPackageInstalled ) );

        // The shell reports installation as an integer flag, where zero means not installed.
        if ( isPackageInstalled == 0 )
        {
            return;
        }

        await this.InfoBarService.ShowInfoBarAsync(
            "The Metalama extension is obsolete in favor of PostSharp Tools for Metalama & PostSharp.\r\n" +
            "Uninstall the Metalama extension to avoid degraded user experience.",
            _infoBarCategory,
            ApplicationClosingCancellation.Token );
    }
}
