/*
 * Lists the user's registered licences as check-box tiles and offers, for each registration
 * manager, buttons that start a licence wizard. ReloadSettings reloads the licences from the
 * process-wide licence manager and rebuilds both panels. _kept maps each tile's check box to its
 * configuration, so SaveSettings can unregister the unchecked ones and then rebuild. Each button
 * opens a wizard window and reloads once the dialog call returns.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PostSharp.Settings.Abstractions;
using PostSharp.Settings.Wizard;

namespace PostSharp.Settings.Licensing
{
    /// <summary>
    /// The licence options: the user's licences, one tile each, which the user can unregister, and the
    /// registration of a new licence for each product family.
    /// </summary>
    public class LicensingControl : UserControl
    {
        private readonly LicenseRegistrationProcessCustomizations _customizations;
        private readonly StackPanel _licenses = new();
        private readonly StackPanel _registration = new() { Orientation = Orientation.Horizontal };
        /// <summary>
        /// Refilled on each reload; tiles start checked, so a licence is unregistered only if the
        /// user clears its box before SaveSettings.
        /// </summary>
        private readonly Dictionary<CheckBox, ILicenseConfiguration> _kept = new();

        public LicensingControl( LicenseRegistrationProcessCustomizations customizations )
        {
            this._customizations = customizations;

            var panel = new StackPanel();
            panel.Children.Add( this._licenses );
            panel.Children.Add( this._registration );
            this.Content = panel;
        }

        /// <summary>The background of the licence tiles.</summary>
        public Brush TileBrush { get; set; } = Brushes.White;

        public void OnActivated() => this.ReloadSettings();

        /// <summary>Shows the registered licences and the registration buttons.</summary>
        public void ReloadSettings()
        {
            var licenseManager = SettingsServices.Instance.LicenseManager;
            licenseManager.LoadUserLicenses();

            // The panel and the map are both cleared first, so repeated reloads neither duplicate
            // tiles nor keep check boxes from an earlier list.
            this._licenses.Children.Clear();
            this._kept.Clear();

            foreach ( var configuration in licenseManager.UserLicenses )
            {
                var keep = new CheckBox { Content = $"{configuration.License.Description} ({configuration.Source})", IsChecked = true };
                this._kept.Add( keep, configuration );
                this._licenses.Children.Add( new Border { Background = this.TileBrush, Padding = new Thickness( 8 ), Child = keep } );
            }

            // With no licence a placeholder text takes the tiles' place; it is not in _kept, so
            // SaveSettings ignores it.
            if ( this._kept.Count == 0 )
            {
                this._licenses.Children.Add( new TextBlock { Text = "No license is registered." } );
            }

            this._registration.Children.Clear();

            foreach ( var manager in licenseManager.RegistrationManagers )
            {
                // Each manager gets two buttons, one for the Register flow and one for the Default
                // flow titled by StartFreeTitle; two managers give four buttons.
                this._registration.Children.Add( this.CreateButton( $"Register a {manager.Resources.ProductFamilyName} license", manager, LicenseProcessFlow.Register ) );
                this._registration.Children.Add( this.CreateButton( manager.Resources.StartFreeTitle, manager, LicenseProcessFlow.Default ) );
            }
        }

        /// <summary>Unregisters the licences whose tile the user unchecked.</summary>
        public void SaveSettings()
        {
            // IsChecked != true also treats a null check state as a request to unregister.
            foreach ( var pair in this._kept.Where( p => p.Key.IsChecked != true ).ToList() )
            {
                pair.Value.Manager.UnregisterLicense( pair.Value.LicenseString );
            }

            // Rebuilds the tiles so that unregistered licences disappear and _kept no longer holds
            // their check boxes.
            this.ReloadSettings();
        }

        private Button CreateButton( string text, ILicenseRegistrationManager manager, LicenseProcessFlow flow )
        {
            var button = new Button { Content = text, Margin = new Thickness( 0, 8, 8, 0 ) };

            button.Click += ( _, _ ) =>
            {
                var process = new RegisterLicenseProcess( manager, flow, this._customizations, true );
                var window = WizardWindowFactory.CreateWizardWindowDelegate?.Invoke( manager.Branding, new IWizardProcess[] { process } );

                // Nothing happens when no window factory is set or it returns null. A registered
                // ShowDialogDelegate replaces the plain ShowDialog, and the reload after it shows
                // any licence the wizard registered.
                if ( window != null )
                {
                    ( SettingsUIHooks.ShowDialogDelegate ?? ( w => w.ShowDialog() ) )( window );
                    this.ReloadSettings();
                }
            };

            return button;
        }
    }
}
