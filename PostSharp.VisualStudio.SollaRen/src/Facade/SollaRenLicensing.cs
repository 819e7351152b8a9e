/*
 * Tracks the current user's aspect-framework licensing state and decides whether a project is
 * licensed. Initialization loads the user's licenses from a shared license manager, derives the
 * flags from them, and subscribes to the manager's Changed event so later changes rescan and raise
 * PropertyChanged. Flags read before initialization completes stay false. A project counts as
 * licensed if the user holds a qualifying license, or if a non-blank PostSharpLicense MSBuild
 * property accompanies a qualifying license in the project's PostSharp configuration files.
 */
using Microsoft.CodeAnalysis;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Services.AspectFramework;
using PostSharp.VisualStudio.SollaRen.Services;
using PostSharp.Sdk.Extensibility.Licensing;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using ThreadingTask = System.Threading.Tasks.Task;

namespace PostSharp.VisualStudio.SollaRen.Facade
{
    [NotifyPropertyChanged]
    [ReaderWriterSynchronized]
    [OwnExport]
    internal sealed class SollaRenLicensing : AsyncInitializedObject,
        IAspectFrameworkLicensing
    {
        /// <summary>
        /// Null until Initialize runs, which is why InspectLicenses checks it before reading
        /// UserLicenses.
        /// </summary>
        private SharedUserLicenseManager _licenseManager;

        /// <summary>
        /// All loading happens synchronously, so the task is already complete when it is returned.
        /// </summary>
        protected override ThreadingTask InitializeAsync(
            CancellationToken cancellationToken)
        {
            this.Initialize();

            return ThreadingTask.CompletedTask;
        }

        private void ScanRegistry()
        {
            _licenseManager.LoadUserLicenses();
            this.InspectLicenses();
        }

        /// <summary>
        /// Rescans first so that handlers reading the properties see the updated values.
        /// </summary>
        private void OnLicenseChanged(object sender, EventArgs e)
        {
            ScanRegistry();
            this.OnPropertyChanged("IsEvaluationOpen");
            this.OnPropertyChanged("HasUserLicense");
            this.OnPropertyChanged("IsSubscriptionGracePeriod");
        }

        public bool IsEvaluationOpen
        {
            get; private set;
        }

        public bool HasUserLicense
        {
            get; private set;
        }

        public bool IsSubscriptionGracePeriod
        {
            get; private set;
        }

        /// <summary>
        /// The handler is attached only after the first scan, so the flags are filled in before any
        /// change notification can trigger a rescan.
        /// </summary>
        private void Initialize()
        {
            LocalUserLicenseManager.InitializeDirect<LocalUserLicenseManager>();
            _licenseManager = LocalUserLicenseManager.Instance.CurrentSharedManager;
            _licenseManager.LoadUserLicenses();
            this.ScanRegistry();
            _licenseManager.Changed += this.OnLicenseChanged;
        }

        private static bool IsLicenseEligible(PostSharp.Sdk.Extensibility.Licensing.License license)
        {
            return license.LicenseType != LicenseType.Community;
        }

        /// <summary>
        /// Any non-null license other than Community sets HasUserLicense. For example, [Community,
        /// Evaluation] gives HasUserLicense true and IsEvaluationOpen true, while [Community] alone
        /// gives HasUserLicense false.
        /// </summary>
        private void InspectLicenses()
        {
            bool flag = false;
            if (this._licenseManager != null && this._licenseManager.UserLicenses != null)
            {
                foreach (LicenseConfiguration license in this._licenseManager.UserLicenses)
                {
                    if (license.License != null)
                    {
                        if (IsLicenseEligible(license.License))
                        {
                            flag = true;
                        }

                        if (license.License.LicenseType == LicenseType.Evaluation)
                        {
                            this.IsEvaluationOpen = true;
                        }
                    }
                }
            }

            this.HasUserLicense = flag;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            // Copying to a local first means an unsubscribe between the null check and the call
            // cannot turn into a null invocation.
            PropertyChangedEventHandler? handler = this.PropertyChanged;
            if (handler is null)
            {
                return;
            }

            handler(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// A user license returns true without reading the MSBuild property. A blank or whitespace
        /// property returns false without opening any configuration file.
        /// </summary>
        public async ValueTask<bool> IsProjectLicensedAsync(
            Project project,
            Func<string, ValueTask<string?>> msBuildPropertyReader)
        {
            if (this.HasUserLicense)
            {
                return true;
            }

            string? msBuildLicense = await msBuildPropertyReader("PostSharpLicense");

            return !string.IsNullOrWhiteSpace(msBuildLicense)
                && PostSharpConfigFile.GetInstances(project)
                    .SelectMany(p => p.GetLicenses())
                    .Any(SollaRenLicensing.IsVsxLicensed);
        }

        private static bool IsVsxLicensed(string license)
        {
            // Each string is loaded into its own disposable manager, labelled "Project
            // configuration", and is qualifying if any license parsed from it is not Community.
            using (SharedUserLicenseManager licenseManager = new SharedUserLicenseManager())
            {
                licenseManager.LoadUserLicenses(
                    new[] { license },
                    (LicenseSource)16L,
                    "Project configuration",
                    null);

                return licenseManager.UserLicenses.Any(l => IsLicenseEligible(l.License));
            }
        }
    }
}
