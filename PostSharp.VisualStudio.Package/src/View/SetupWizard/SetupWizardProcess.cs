/*
 * Builds the ordered pages of the extension's setup wizard and the branches that replace them.
 * GetPartsAsync assembles, in order: a welcome page, then either the licence choice page or a
 * licence registration part, then an areas-of-interest page while none is stored, then a
 * completion page. The branch methods build new instances with both page flags off and hand their
 * wizard part to controller.BranchAsync. State lives in imported options that are loaded
 * asynchronously, so the async methods await initialization before reading them.
 */
using PostSharp.Constraints;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Reflection;
using PostSharp.Settings;
using PostSharp.Settings.Abstractions;
using PostSharp.Settings.Licensing;
using PostSharp.Settings.Utilities;
using PostSharp.Settings.Wizard;
using PostSharp.VisualStudio.Package.Services.Configuration;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.VisualStudio.Package.View.LearningHub;

namespace PostSharp.VisualStudio.Package.View.SetupWizard
{
    [Immutable]
    public class SetupWizardProcess : IWizardProcess
    {
        /// <summary>
        /// Only the public constructor can set these flags to true; instances created by the branch
        /// methods pass false for both.
        /// </summary>
        private readonly bool _displayWelcomePage;
        private readonly bool _displayLicenseActionPage;
        /// <summary>
        /// A licence registration process. It becomes a page only when the licence choice page is
        /// off, and a null value adds no registration page.
        /// </summary>
        private readonly RegisterLicenseProcess _registerLicenseProcess;
        private readonly ImportedServices _services;

        /// <summary>
        /// The setup of the extension: the welcome page on its first execution, then the licence choice.
        /// </summary>
        public SetupWizardProcess( bool isFirstExecution ) : this( isFirstExecution, true, null ) { }

        /// <summary>
        /// The branch methods create fresh instances with both page flags off to show just the
        /// remaining parts.
        /// </summary>
        protected SetupWizardProcess(
            bool displayWelcomePage,
            bool displayLicenseActionPage,
            RegisterLicenseProcess registerLicenseProcess )
        {
            // Each instance, branch instances included, imports and initializes its own set of
            // services.
            this._services = new ImportedServices();
            this._displayWelcomePage = displayWelcomePage;
            this._displayLicenseActionPage = displayLicenseActionPage;
            this._registerLicenseProcess = registerLicenseProcess;
        }

        /// <summary>
        /// The getter reads the imported options without awaiting initialization. The setter
        /// changes an editable copy, and the change is kept only after Save.
        /// </summary>
        public bool PreferSourceCodeLicense
        {
            get
            {
                return this._services.SetupOptions.PrefersLicenseInSourceCode;
            }

            set
            {
                var editable = (IVsxSetupOptions) this._services.SetupOptions.GetEditable();
                editable.PrefersLicenseInSourceCode = value;
                editable.Save();
            }
        }

        public async Task<bool> HasAnyPartAsync( CancellationToken cancellationToken )
        {
            await this._services.WhenInitializedAsync( cancellationToken );

            // The welcome page and the registration process are ignored here. For example, a
            // branch instance with both flags off returns false once areas of interest are stored.
            return this._displayLicenseActionPage
                   || string.IsNullOrWhiteSpace( this._services.LearningHubOptions.AreasOfInterest );
        }

        public async Task<IWizardPart[]> GetPartsAsync( IWizardController controller )
        {
            await this._services.WhenInitializedAsync( CancellationToken.None );

            ILearningHubOptions options = this._services.LearningHubOptions;

            List<IWizardPart> parts = new();

            if ( this._displayWelcomePage )
            {
                parts.Add( new WelcomePage( controller ) );
            }

            if ( this._displayLicenseActionPage )
            {
                parts.Add( new LicenseActionPage1( controller, this ) );
            }
            else if ( this._registerLicenseProcess != null )
            {
                // The registration process builds its own wizard part.
                parts.Add( await this._registerLicenseProcess.ToWizardPartAsync( controller ) );
            }

            // Null, empty or whitespace-only areas of interest all count as unset, so the page is
            // added.
            if ( string.IsNullOrWhiteSpace( options.AreasOfInterest ) )
            {
                parts.Add( new AreasOfInterestPage( controller, options ) );
            }

            // The completion page is always added last, so the array is never empty.
            parts.Add(
                new MessagePage( controller, "Visual Studio Tools for Metalama and PostSharp are ready for use on your system.", null, true, false, false )
                {
                    Caption = "The installation has completed.",
                    Label = "Completed"
                } );

            return parts.ToArray();
        }

        public async Task SkipLicenseSelectionAsync( IWizardController controller )
        {
            // With both flags off and no registration process, the branch holds only the
            // areas-of-interest page (when unset) and the completion page.
            IWizardPart part = await new SetupWizardProcess( false, false, null ).ToWizardPartAsync( controller );
            await controller.BranchAsync( part );
        }

        public async Task GoToLicenseRegistrationProcessAsync(
            IWizardController controller,
            ProductCode productCode,
            LicenseProcessFlow flow )
        {
            await this._services.WhenInitializedAsync( ApplicationClosingCancellation.Token );

            // These four edition codes count as PostSharp. Every other code, including the default
            // value, falls to the Metalama side.
            var isPostSharp = productCode is ProductCode.PostSharp or ProductCode.PostSharpPurchased or ProductCode.PostSharpUltimate or ProductCode.PostSharpLicenseServer;

            // With the default product code, nothing is written to the learning hub options.
            if ( productCode != default )
            {
                ILearningHubOptions options = (ILearningHubOptions) this._services.LearningHubOptions.GetEditable();

                // The product codes of PostSharp's editions are recorded as PostSharp, the others as Metalama.
                options.Product =
                    isPostSharp
                        ? LearningHubProduct.PostSharp
                        : LearningHubProduct.Metalama;

                options.Save();
            }

            // The registration manager is the one of the product of the edition. Without a product code, the
            // Metalama registration manager is used, although no product choice is saved.
            var managerProductCode = isPostSharp ? ProductCode.PostSharp : ProductCode.Metalama;

            // Single throws unless exactly one registration manager has the matching product code
            // in its settings.
            var registerLicenseProcess = new RegisterLicenseProcess(
                SettingsServices.Instance.LicenseManager.RegistrationManagers.Single(
                    x => x.ParentManager.Settings.ApplicationInfo.ProductCode == managerProductCode ),
                flow,
                new LicenseRegistrationProcessCustomizations( this._services.Customizations ),
                false );

            // This branch shows the registration part first, then the areas-of-interest page if
            // needed, then the completion page.
            var part = await new SetupWizardProcess( false, false, registerLicenseProcess )
                .ToWizardPartAsync( controller );

            await controller.BranchAsync( part );
        }

        public async Task ShowWelcomePageAfterFirstActivationAsync()
        {
            await this._services.WhenInitializedAsync( ApplicationClosingCancellation.Token );

            var product = this._services.LearningHubOptions.Product;

            // Both None and Both lead to the generic suffix. An enum value not listed here throws
            // instead of opening a page.
            var urlSuffix = product switch
            {
                LearningHubProduct.None or LearningHubProduct.Both => "vsx-after-installation",
                LearningHubProduct.PostSharp => "vsx-after-installation-postsharp",
                LearningHubProduct.Metalama => "vsx-after-installation-metalama",
                _ => throw new NotImplementedException( $"Unknown product: {product}" )
            };

            WebBrowser.OpenUrl( $"https://www.vendor.example/links/{urlSuffix}" );
        }

        /// <summary>
        /// Services are filled by import when initialization completes. Non-public setters are
        /// allowed as import targets through RequiredImportedMemberVisibility.
        /// </summary>
        private class ImportedServices : AsyncInitializedObject
        {
            [Import( RequiredImportedMemberVisibility = MemberVisibility.NonPublic )]
            public ILearningHubOptions LearningHubOptions { get; private set; }

            /// <summary>
            /// When no customization is exported, this list can be null, and it is passed unchanged
            /// to LicenseRegistrationProcessCustomizations.
            /// </summary>
            [Import( TreatMissingAsNull = true, RequiredImportedMemberVisibility = MemberVisibility.NonPublic )]
            public IReadOnlyList<ILicenseRegistrationProcessCustomization> Customizations { get; private set; }

            [Import( RequiredImportedMemberVisibility = MemberVisibility.NonPublic )]
            public IVsxSetupOptions SetupOptions { get; private set; }
        }
    }
}
