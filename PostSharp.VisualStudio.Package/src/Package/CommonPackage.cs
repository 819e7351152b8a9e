/*
 * Defines the extension's Visual Studio package, loaded in the background, together with its
 * menus, tool windows and option pages. On initialization it publishes itself as Instance, gives
 * itself to the service-provider factory, and collects every own-service repository that MEF
 * exports. It then tells the own service provider how many repositories there are, initializes
 * each, records the started version and binds the menu commands. The services start last, tied to
 * the package's disposal token. A failure to bind commands is traced and skipped, so the services
 * still start.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using PostSharp.Settings;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Utils;
using PostSharp.VisualStudio.Package.View.AspectExplorer;
using PostSharp.VisualStudio.Package.View.LearningHub;
using PostSharp.VisualStudio.Package.View.MenuCommands;
using PostSharp.VisualStudio.Package.View.MenuCommands.DebuggerOptions;
using PostSharp.VisualStudio.Package.View.MenuCommands.Web;
using PostSharp.VisualStudio.Package.View.Metrics;
using PostSharp.VisualStudio.Package.View.Options;
using System.ComponentModel.Design;
using Task = System.Threading.Tasks.Task;

namespace PostSharp.VisualStudio.Package
{
    /// <summary>
    /// The main package of the extension: it hands the IDE's service providers to the extension's
    /// services, starts the repositories of the own services, then the services that start with it.
    /// </summary>
    [Guid( GuidList.GuidPostSharpPackagePkgString )]
    [PackageRegistration( UseManagedResourcesOnly = true, AllowsBackgroundLoading = true )]
    [ProvideMenuResource( "Menus.ctmenu", 1 )]
    [ProvideToolWindow( typeof(AspectExplorerToolWindow) )]
    [ProvideToolWindow( typeof(MetricsToolWindow) )]
    [ProvideToolWindow( typeof(LearningHubToolWindow) )]
    [ProvideOptionPage( typeof(LicensingOptionsPage), "Metalama + PostSharp", LicensingOptionsPage.Name, 0, 0, true )]
    [ProvideOptionPage( typeof(TelemetryOptionsPage), "Metalama + PostSharp", TelemetryOptionsPage.Name, 0, 0, true )]
    public sealed class CommonPackage : AsyncPackage
    {
        /// <summary>
        /// The static constructor runs the module's initialization before the IDE can create and
        /// initialize the package.
        /// </summary>
        static CommonPackage()
        {
            PackageModule.EnsureInitialized();
        }

        /// <summary>The package, once the IDE has loaded it.</summary>
        public static CommonPackage? Instance { get; private set; }

        /// <summary>
        /// The base call completes first, and only then does the package expose itself and start
        /// anything.
        /// </summary>
        protected override async Task InitializeAsync( CancellationToken cancellationToken, IProgress<ServiceProgressData> progress )
        {
            await base.InitializeAsync( cancellationToken, progress );

            Instance = this;
            // The package serves as both arguments: it is the service provider that the
            // extension's services reach through the factory.
            await VsServiceProviderFactory.SetServiceProviderAsync( this, this );

            // SComponentModel gives the MEF container; ToList fixes the set of repositories so the
            // count passed on matches the repositories initialized below.
            var componentModel = (IComponentModel) await this.GetServiceAsync( typeof(SComponentModel) );
            var repositories = componentModel.GetExtensions<IOwnServiceRepository>().ToList();
            // The total is set before any repository initializes.
            OwnServiceProvider.Instance.SetTotalCataloguesCount( repositories.Count );

            foreach ( var repository in repositories )
            {
                repository.Initialize();
            }

            // Builds read which version of the extension started last.
            Services.Build.PostSharpVsxPresenceNotifier.UpdateLatestStartedVsxVersion();

            // Commands are bound before services start, so menu items exist even while services
            // are still starting.
            await this.BindCommandsAsync();

            // Passing DisposalToken ties the services' start-up to the package's lifetime.
            await OwnServiceProvider.Instance.StartServicesAsync( this.DisposalToken );
        }

        /// <summary>
        /// Binds the commands of the package's menus; the Aspect Explorer binds the commands of its own window.
        /// </summary>
        private async Task BindCommandsAsync()
        {
            // When the menu service cannot be obtained as OleMenuCommandService, the error is
            // traced and no command is bound, but InitializeAsync still goes on to start the
            // services.
            if ( await this.GetServiceSafelyAsync<IMenuCommandService, OleMenuCommandService>() is not { } mcs )
            {
                TraceUtility.TraceError( "Cannot get IMenuCommandService for CommonPackage." );

                return;
            }

            // Binds the top-level menu itself, separately from the commands placed in it.
            mcs.BindCommand( new ParentMenu( VsPackageUI.AspectPackageCmdSet.menuTopLevelPostSharp ) );
            mcs.BindCommand( new OpenToolWindowMenuCommand<AspectExplorerToolWindow>( VsPackageUI.AspectPackageCmdSet.cmdAspectExplorer ) );
            mcs.BindCommand( new OpenToolWindowMenuCommand<LearningHubToolWindow>( VsPackageUI.AspectPackageCmdSet.cmdLearnPostSharp ) );
            mcs.BindCommand( new OpenMetricsToolWindowMenuCommand() );
            mcs.BindCommand( new PrettifyCallstackDebuggerMenuCommand() );
            mcs.BindCommand( new StepIntoAspectsDebuggerMenuCommand() );
            mcs.BindCommand( new ResetDebuggingOptionsMenuCommand() );
            mcs.BindCommand( new ShowOptionPageCommand<LicensingOptionsPage>( VsPackageUI.AspectPackageCmdSet.cmdNavigateToOptions ) );
            // The three web commands differ only in command id and link; each passes the same
            // "MainMenu" argument.
            mcs.BindCommand( new OpenWebBrowserMenuCommand( VsPackageUI.AspectPackageCmdSet.cmdOpenDocumentationPage, Links.GeneralDocumentation, "MainMenu" ) );
            mcs.BindCommand( new OpenWebBrowserMenuCommand( VsPackageUI.AspectPackageCmdSet.cmdOpenBlog, Links.Blog, "MainMenu" ) );
            mcs.BindCommand( new OpenWebBrowserMenuCommand( VsPackageUI.AspectPackageCmdSet.cmdOpenCommercialSupport, Links.CommercialSupport, "MainMenu" ) );
        }
    }
}
