/*
 * A setup wizard page with three buttons, each of which asks the shared setup process to move the
 * wizard into license registration with a fixed product code and flow. Apart from the process
 * given at construction, the page keeps no state.
 */
using PostSharp.Settings.Abstractions;
using PostSharp.Settings.Licensing;
using PostSharp.Settings.Wizard;
using System;
using System.Windows;
using System.Windows.Controls;

namespace PostSharp.VisualStudio.Package.View.SetupWizard
{
    /// <summary>
    /// Interaction logic for LicenseActionSecondPage.xaml
    /// </summary>
    public partial class LicenseActionSecondPage : WizardPage
    {
        /// <summary>
        /// Shared with the rest of the wizard; every button handler goes through it.
        /// </summary>
        private readonly SetupWizardProcess _process;

        public LicenseActionSecondPage( IWizardController controller, SetupWizardProcess process ) : base( controller )
        {
            this._process = process;
            this.InitializeComponent();
        }

        /// <summary>
        /// Event handlers must return void, so this handler is async void and awaits the process
        /// call.
        /// </summary>
        private async void OnTryUltimateButtonClicked( object sender, RoutedEventArgs e )
        {
            await this._process.GoToLicenseRegistrationProcessAsync( this.Controller, ProductCode.Ultimate,
                LicenseProcessFlow.StartTrial );
        }

        private async void OnRegisterEssentialsButtonClick( object sender, RoutedEventArgs e )
        {

            // Passes the Ultimate code with the Activate flow.
            await this._process.GoToLicenseRegistrationProcessAsync( this.Controller, ProductCode.Ultimate,
                 LicenseProcessFlow.Activate );
        }

        private async void OnRegisterLicenseServerButtonClicked( object sender, RoutedEventArgs e )
        {
            // Passes the Essentials code with the Register flow.
            await this._process.GoToLicenseRegistrationProcessAsync( this.Controller, ProductCode.Essentials,
                LicenseProcessFlow.Register );
        }
    }
}
