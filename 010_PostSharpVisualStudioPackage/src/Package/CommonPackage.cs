using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using Task = System.Threading.Tasks.Task;

namespace PostSharp.VisualStudio.Package
{
    /// <summary>
    /// The main package of the extension: it hands the IDE's service providers to the extension's
    /// services and starts the repositories of the own services.
    /// </summary>
    [Guid( GuidList.GuidPostSharpPackagePkgString )]
    [PackageRegistration( UseManagedResourcesOnly = true, AllowsBackgroundLoading = true )]
    public sealed class CommonPackage : AsyncPackage
    {
        static CommonPackage()
        {
            PackageModule.EnsureInitialized();
        }

        /// <summary>The package, once the IDE has loaded it.</summary>
        public static CommonPackage? Instance { get; private set; }

        protected override async Task InitializeAsync( CancellationToken cancellationToken, IProgress<ServiceProgressData> progress )
        {
            await base.InitializeAsync( cancellationToken, progress );

            Instance = this;
            await VsServiceProviderFactory.SetServiceProviderAsync( this, this );

            var componentModel = (IComponentModel) await this.GetServiceAsync( typeof(SComponentModel) );
            var repositories = componentModel.GetExtensions<IOwnServiceRepository>().ToList();
            OwnServiceProvider.Instance.SetTotalCataloguesCount( repositories.Count );

            foreach ( var repository in repositories )
            {
                repository.Initialize();
            }

            // Builds read which version of the extension started last.
            Services.Build.PostSharpVsxPresenceNotifier.UpdateLatestStartedVsxVersion();
        }
    }
}
