using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Aspects;
using PostSharp.Settings;
using PostSharp.Settings.Profiling;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Utils;
using PostSharp.VisualStudio.Metalama.Preview;

namespace PostSharp.VisualStudio.Metalama;

/// <summary>
/// This is the class that implements the package exposed by this assembly.
/// </summary>
/// <remarks>
/// <para>
/// The minimum requirement for a class to be considered a valid package for Visual Studio
/// is to implement the IVsPackage interface and register itself with the shell.
/// This package uses the helper classes defined inside the Managed Package Framework (MPF)
/// to do it: it derives from the Package class that provides the implementation of the
/// IVsPackage interface and uses the registration attributes defined in the framework to
/// register itself and its components with the shell. These attributes tell the pkgdef creation
/// utility what data to put into .pkgdef file.
/// </para>
/// <para>
/// To get loaded into VS, the package must be referred by &lt;Asset Type="Microsoft.VisualStudio.VsPackage" ...&gt; in .vsixmanifest file.
/// </para>
/// </remarks>
[PackageRegistration( UseManagedResourcesOnly = true, AllowsBackgroundLoading = true )]
// This attribute is needed to let the shell know that this package exposes some menus.
[ProvideMenuResource( "Menus.ctmenu", 1 )]
[Guid( "369716e4-c3d7-4a92-aa21-242b71a44100" )]
public sealed class MetalamaPackage : AsyncPackage
{
    /// <summary>
    /// Initialization of the package; this method is called right after the package is sited, so this is the place
    /// where you can put all the initialization code that rely on services provided by VisualStudio.
    /// </summary>
    protected override async Task InitializeAsync(
        CancellationToken cancellationToken,
        IProgress<ServiceProgressData> progress )
    {
        // When initialized asynchronously, the current thread may be a background thread at this point.
        // Do any initialization that requires the UI thread after switching to the UI thread.

        await base.InitializeAsync( cancellationToken, progress );

        // Runs after base initialization, so the package is already sited and shell services can
        // be requested.
        await this.InitializeCommandsAsync();

    }


    /// <summary>
    /// Initializes the menu commands.
    /// </summary>
    private async Task InitializeCommandsAsync()
    {
        // Wraps the service lookup so that a wait on a dependency during initialization can be
        // traced back to this method.
        using ( DependencyInitializationDeadlockDetector.ExecutingMethod( this.GetType(), nameof(InitializeCommandsAsync) ) )
        {
            // The menu service comes from the shell and may be unavailable. The pattern match
            // binds the command only when a non-null OleMenuCommandService is returned.
            if ( await this.GetServiceSafelyAsync<IMenuCommandService, OleMenuCommandService>() is { } mcs )
            {

                // Binding registers the preview command with the menus declared through
                // ProvideMenuResource.
                mcs.BindCommand( new OpenPreviewMenuCommand() );
            }

            else
            {
                // A missing service is traced instead of thrown, so the package still loads
                // without the preview command.
                TraceUtility.TraceError( "Cannot get IMenuCommandService for MetalamaPackage." );
            }
        }
    }
}
