/*
 * Runs the first license-choice page of a setup wizard, where each UI handler sends the user down
 * one path. Most handlers hand the wizard controller, plus a product code and flow where needed,
 * to the shared setup process. One opens a trial web page, and another branches to a second page
 * that gets the same process.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using JetBrains.Annotations;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Abstractions;
using PostSharp.Settings.Controls;
using PostSharp.Settings.Licensing;
using PostSharp.Settings.Wizard;
using PostSharp.Settings.Utilities;

namespace PostSharp.VisualStudio.Package.View.SetupWizard
{
    [NotifyPropertyChanged]
    [ThreadAffine]
    public partial class LicenseActionFirstPage
    {

        private readonly SetupWizardProcess _process;

        public LicenseActionFirstPage( IWizardController controller, SetupWizardProcess process ) : base( controller )
        {
            // The process is stored before the markup loads, so it is in place when handlers later
            // fire.
            this._process = process;
            this.InitializeComponent();
        }


        private async void OnNextButtonCheckboxChecked(object sender, RoutedEventArgs e)
        {
            // Checking the checkbox, not pressing a button, skips license selection altogether.
            await this._process.SkipLicenseSelectionAsync(this.Controller);
        }

        private async void OnTryUltimateButtonClicked(object sender, RoutedEventArgs e)
        {
            // Starts a trial flow under the standard product code.
            await this._process.GoToLicenseRegistrationProcessAsync(this.Controller, ProductCode.PostSharp, LicenseProcessFlow.Trial);
        }

        [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope")]
        private void OnTry60DaysClicked(object sender, RoutedEventArgs e)
        {
            WebBrowser.OpenUrl(SettingsServices.Instance.WebLinks.TrialCustomerSuccess, "options", null);
        }

        private async void OnRegisterEssentialsButtonClick(object sender, RoutedEventArgs e)
        {
            await this._process.GoToLicenseRegistrationProcessAsync(this.Controller, ProductCode.PostSharp, LicenseProcessFlow.Essentials);
        }


        private async void OnRegisterLicenseKeyButtonClicked(object sender, RoutedEventArgs e)
        {
            // A typed key uses the purchased product code with the registering flow.
            await this._process.GoToLicenseRegistrationProcessAsync(this.Controller, ProductCode.PostSharpPurchased, LicenseProcessFlow.Registering);
        }

        private async void OnOtherOptionsClicked(object sender, RoutedEventArgs e)
        {
            // Passing the same process keeps the second page in the same setup state.
            await this.Controller.BranchAsync(new LicenseActionSecondPage(this.Controller, this._process));
        }



    }
}
