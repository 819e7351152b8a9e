/*
 * A setup-wizard page whose buttons each hand control to the shared wizard process, either
 * skipping license selection with a source-code license preference or starting license
 * registration for a chosen product and flow. The page keeps no state beyond that process.
 */
#pragma warning disable

using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using PostSharp.Extensibility;
using PostSharp.Settings.Abstractions;
using PostSharp.Settings.Licensing;
using PostSharp.Settings.Wizard;
namespace PostSharp.VisualStudio.Package.View.SetupWizard
{
    /// <summary>
    /// Interaction logic for LicenseActionPage2.xaml
    /// </summary>
    [SuppressWarning("AR0110")]
    public partial class LicenseActionPage2 : WizardPage
    {
        /// <summary>
        /// Supplied by the caller and shared with the rest of the wizard; every handler reads or
        /// changes it.
        /// </summary>
        readonly SetupWizardProcess _process;

        public LicenseActionPage2( IWizardController controller, SetupWizardProcess process ) : base( controller )
        {
            this._process = process;
            this.InitializeComponent();
        }

        async void OnSourceCodeLicenseClicked(object sender, RoutedEventArgs e)
        {
            // Set before skipping so the process already sees the preference when it moves past
            // selection.
            this._process.PreferSourceCodeLicense = true;
            await this._process.SkipLicenseSelectionAsync(this.Controller);
        }

        private async void OnTryUltimateButtonClicked(object sender, RoutedEventArgs e)
        {
            await this._process.GoToLicenseRegistrationProcessAsync(this.Controller, ProductCode.PostSharpUltimate,
                LicenseProcessFlow.EvaluationOnly);
        }

        private async void OnRegisterFreeEditionButtonClick(object sender, RoutedEventArgs e)
        {
            // Same product as the trial button; only the flow differs, here registering
            // immediately.
            await this._process.GoToLicenseRegistrationProcessAsync(this.Controller, ProductCode.PostSharpUltimate,
                LicenseProcessFlow.RegisterNow);
        }

        private async void OnRegisterLicenseServerButtonClicked(object sender, RoutedEventArgs e)
        {
            // Registers a license server rather than a client product.
            await this._process.GoToLicenseRegistrationProcessAsync(this.Controller, ProductCode.PostSharpLicenseServer, LicenseProcessFlow.RegisterLicenseServerExpress);
        }
    }
}
