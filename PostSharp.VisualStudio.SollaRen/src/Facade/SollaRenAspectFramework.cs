/*
 * Supplies the SollaRen implementation of IAspectFramework, exported through OwnExport, so the
 * host can check project support and obtain the aspect database, project watchers, licensing,
 * metrics and CodeLens services for a project. One BuildOutputLoader is created per instance and
 * handed to every ProjectTargetWatcher it builds. Licensing is read from an imported
 * SollaRenLicensing property rather than built here.
 */
using JetBrains.Annotations;
using Microsoft.CodeAnalysis;
using PostSharp.Patterns.Model;
using PostSharp.Sdk.User;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.Services;
using PostSharp.VisualStudio.Abstractions.Services.AspectFramework;
using PostSharp.VisualStudio.Abstractions.Services.Metrics;
using PostSharp.VisualStudio.SollaRen.DataSources;
using PostSharp.VisualStudio.SollaRen.Services.CodeLens;


namespace PostSharp.VisualStudio.SollaRen.Facade
{
    [OwnExport( typeof(IAspectFramework) )]
    public class SollaRenAspectFramework : AsyncInitializedObject, IAspectFramework
    {
        [Import]
        private SollaRenLicensing SollaRenLicensing { get; set; }

        public AspectFrameworkKind Kind => AspectFrameworkKind.SollaRen;

        /// <summary>
        /// A project counts as supported only when it references PostSharp.
        /// </summary>
        public bool IsProjectSupported( Project project )
        {
            return PostSharpReferenceHelper.IsPostSharpReferenced( project );
        }

        /// <summary>
        /// The database belongs to the solution, so every project target of one solution gets the
        /// same database.
        /// </summary>
        public IAspectDatabase GetAspectDatabase( IProjectTargetInfo projectInfo ) => projectInfo.Solution.AspectDb();

        public IProjectWatcher GetProjectWatcher( IProjectTargetInfo projectInfo )
        {
            // Each call builds a new watcher, but all of them share this instance's single
            // BuildOutputLoader.
            return new ProjectTargetWatcher( projectInfo, this.BuildOutputLoader );
        }

        public void OnVsxFirstInitialized()
        {
            UserSettings.VsxWelcomePageDisplayed = true;
        }

        public IBuildOutputLoader BuildOutputLoader { get; } = new BuildOutputLoader();

        /// <summary>
        /// Holds whatever the [Import] attribute put into SollaRenLicensing, so it stays null until
        /// that import has been filled.
        /// </summary>
        public IAspectFrameworkLicensing Licensing => this.SollaRenLicensing;

        public IProjectMetricsFactory Metrics { get; } = new SollaRenMetrics();

        public IAspectCodeLensProvider CodeLensProvider { get; } = new SollaRenAspectCodeLensProvider();

        public bool AreMetricsSupported => true;

        public int Ordinal => 0;
    }
}
