/*
 * A setup-wizard page offering license choices: three buttons hand the shared setup process a
 * product code and registration flow, one opens a web link, and one branches to a second choice
 * page.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Abstractions;
using PostSharp.Settings.Controls;
using PostSharp.Settings.Licensing;
using PostSharp.Settings.Utilities;
using PostSharp.Settings.Wizard;
using WebBrowser = PostSharp.Settings.Utilities.WebBrowser;

namespace PostSharp.VisualStudio.Package.View.SetupWizard
{
    [SuppressWarning("AR0110")]
    public partial class LicenseActionPage1
    {
        /// <summary>
        /// The same process object is handed to every registration call and to the follow-up page.
        /// </summary>
        private readonly SetupWizardProcess _process;

        public LicenseActionPage1( IWizardController controller, SetupWizardProcess process ) : base( controller )
        {
            this._process = process;
            this.InitializeComponent();
        }

        private async void OnTryUltimateButtonClicked( object sender, RoutedEventArgs e )
        {
            // The three registration handlers differ only in the product code and flow pair they
            // pass.
            await _process.GoToLicenseRegistrationProcessAsync( Controller, ProductCode.Free, LicenseProcessFlow.Trial );
        }

        private void OnTry60DaysClicked( object sender, RoutedEventArgs e )
        {
            // Opens a link in the browser without moving the wizard, so this page stays shown.
            WebBrowser.OpenUrl( SettingsServices.Instance.WebLinks.TrialCustomerSuccess, "options" );
        }

        private async void OnRegisterFreeEditionButtonClick( object sender, RoutedEventArgs e )
        {
            await _process.GoToLicenseRegistrationProcessAsync( Controller, ProductCode.Free, LicenseProcessFlow.Default );
        }

        private async void OnRegisterLicenseKeyButtonClicked( object sender, RoutedEventArgs e )
        {
            await _process.GoToLicenseRegistrationProcessAsync( Controller, ProductCode.Enterprise, LicenseProcessFlow.LicenseKeyOnly );
        }

        private async void OnOtherOptionsClicked( object sender, RoutedEventArgs e )
        {
            // The follow-up page gets this page's controller and process, so its choices continue
            // the same setup run.
            await Controller.BranchAsync(  new LicenseActionPage2( Controller, _process ) );
        }
    }
}
