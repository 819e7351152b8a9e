/*
 * Exposes Metalama to the extension host as the aspect framework registered under
 * IAspectFramework. Initialization returns at once and leaves a background task to record in the
 * Backstage configuration that the Visual Studio extension is installed. Project support checks,
 * the aspect database, licensing and code lens are handed to imported services. Each project
 * watcher is new, but all of them read builds through one shared build output loader.
 */
using Metalama.Backstage.Configuration;
using Metalama.Backstage.Extensibility;
using Metalama.Backstage.UserInterface;
using PostSharp.Settings;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.Services;
using PostSharp.VisualStudio.Abstractions.Services.AspectFramework;
using PostSharp.VisualStudio.Abstractions.Services.Metrics;
using PostSharp.VisualStudio.Metalama.AspectExplorer;
using PostSharp.VisualStudio.Metalama.DataSources;
using PostSharp.VisualStudio.Metalama.Licensing;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Metalama.Facade
{
    [OwnExport( typeof(IAspectFramework) )]
    public class MetalamaAspectFramework : AsyncInitializedObject, IAspectFramework
    {
        protected override Task InitializeAsync( CancellationToken cancellationToken )
        {
            // The task is neither awaited nor observed, so initialization never waits for the
            // configuration write. It is bound to the application-closing token, so it may not
            // start once closing has begun.
            Task.Run( this.AfterInitialization, ApplicationClosingCancellation.Token );

            return Task.CompletedTask;
        }

        private void AfterInitialization()
        {
            // Let the Metalama-side meta-installer know that homegrown Metalama extension
            // should no longer be installed, because we are successful.
            
            try
            {
                // UpdateIf writes only when the predicate finds the flag false, so later starts
                // leave an already-set value alone. The `with` expression builds a copy with the
                // flag set to true. Any exception is swallowed, so a failed write leaves
                // initialization unaffected.
                BackstageServiceFactory.ServiceProvider.GetRequiredBackstageService<IConfigurationManager>()
                    .UpdateIf<IdeExtensionsStatusConfiguration>(
                        c => !c.IsVisualStudioExtensionInstalled,
                        c => (IdeExtensionsStatusConfiguration) (c with { IsVisualStudioExtensionInstalled = true } ) );
            }
            catch ( Exception e )
            {
            }
        }

        /// <summary>
        /// The project is ignored, and every call returns the same imported database.
        /// </summary>
        public IAspectDatabase GetAspectDatabase( IProjectTargetInfo projectInfo ) => this.MetalamaAspectDatabase;

        public AspectFrameworkKind Kind => AspectFrameworkKind.Metalama;

        /// <summary>
        /// A new watcher is made for each call, and every watcher shares the single loader created
        /// with this object.
        /// </summary>
        public IProjectWatcher GetProjectWatcher( IProjectTargetInfo projectInfo ) => new MetalamaProjectWatcher(projectInfo, this.BuildOutputLoader);

        public bool IsProjectSupported( Microsoft.CodeAnalysis.Project project ) => this.Services.IsSupportedMetalamaProject(project);

        public void OnVsxFirstInitialized() { }

        [Import]
        private MetalamaServiceProvider Services { get; set; } = null!;

        [Import]
        private MetalamaLicensing MetalamaLicensing { get; set; } = null!;

        [Import]
        private MetalamaAspectDatabase MetalamaAspectDatabase { get; set; } = null!;

        public IBuildOutputLoader BuildOutputLoader { get; } = new BuildOutputLoader();

        public IAspectFrameworkLicensing Licensing => this.MetalamaLicensing;

        public IProjectMetricsFactory Metrics { get; } = new MetalamaMetrics();

        [Import]
        public IAspectCodeLensProvider CodeLensProvider { get; private set; } = null!;

        /// <summary>
        /// The metrics of every project say that they are not computed.
        /// </summary>
        public bool AreMetricsSupported => false;

        public int Ordinal => 1;
    }
}
