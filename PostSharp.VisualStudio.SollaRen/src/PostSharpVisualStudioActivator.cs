/*
 * Registers the Visual Studio package along with its PostSharp options page, settings profile and
 * property page, and wires up startup. Loading the SollaRenPackage type runs its static
 * constructor. That constructor parses the GUID and touches SollaRenModule, whose own static
 * constructor then initializes the backstage once per process. After the shell loads the package
 * asynchronously, InitializeAsync gets the menu command service and binds the add-aspect command.
 * If the service is missing, it only traces an error and leaves the command unbound.
 */
using Microsoft.VisualStudio.Shell;
using PostSharp.Settings;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Utils;
using PostSharp.VisualStudio.Backstage;
using PostSharp.VisualStudio.SollaRen.View.Options;
using PostSharp.VisualStudio.SollaRen.View.Options.CodeActions;
using PostSharp.VisualStudio.SollaRen.View.PropertyPages;
using System;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace PostSharp.VisualStudio.SollaRen;

/// <summary>
/// The same constant feeds this registration attribute and the static Guid field, so the two always
/// match.
/// </summary>
[Guid( _packageGuidString )]
[PackageRegistration( UseManagedResourcesOnly = true, AllowsBackgroundLoading = true )]
[ProvideOptionPage( typeof(PostSharpOptionsPage), "Metalama + PostSharp", "PostSharp", 0, 0, false )]
[ProvideProfile( typeof(PostSharpOptionsPage), "Metalama + PostSharp", "PostSharp", 0, 0, true )]
[ProvideObject( typeof(MainPropertyPage), RegisterUsing = RegistrationMethod.CodeBase )]
public class SollaRenPackage : AsyncPackage
{
    private const string _packageGuidString = "27559F04-A9D1-4CFA-908B-1D6BE5CACEED";
    /// <summary>
    /// Set once in the static constructor from the constant, and readonly after the type loads.
    /// </summary>
    public static readonly Guid Guid;

    static SollaRenPackage()
    {
        Guid = Guid.Parse( _packageGuidString );
        // This is the most reliable way to call SollaRenModule.EnsureInitialized().
        SollaRenModule.EnsureInitialized();
    }

    /// <summary>
    /// Binds the command of the code editor's context menu that adds an aspect.
    /// </summary>
    protected override async Task InitializeAsync( CancellationToken cancellationToken, IProgress<ServiceProgressData> progress )
    {
        await base.InitializeAsync( cancellationToken, progress );

        // The pattern match yields mcs only when the service lookup returns a non-null value.
        if ( await this.GetServiceSafelyAsync<IMenuCommandService, OleMenuCommandService>() is { } mcs )
        {
            mcs.BindCommand( new AddAspectMenuCommand() );
        }
        else
        {
            TraceUtility.TraceError( "Cannot get IMenuCommandService for SollaRenPackage." );
        }
    }
}

/// <summary>
/// Its static constructor calls VsxBackstageInitializer.Initialize once, the first time any member
/// of this class is touched.
/// </summary>
public static class SollaRenModule
{
    static SollaRenModule()
    {
        VsxBackstageInitializer.Initialize( nameof(SollaRenModule) );
    }

    /// <summary>
    /// The empty body is enough, because the first call triggers the static constructor and later
    /// calls do nothing.
    /// </summary>
    public static void EnsureInitialized()
    {
        // Do nothing
    }
}
