/*
 * Exposes the backstage license registration service as a license manager with exactly one
 * registration manager. It turns the service's property notifications into a single Changed event.
 * User licenses are read live from the service on each enumeration.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Metalama.Backstage.Extensibility;
using PostSharp.Extensibility;
using PostSharp.Settings.Abstractions;

namespace PostSharp.Settings.Metalama.Licensing
{
    internal class MetalamaLicenseManager : ILicenseManager
    {
        private readonly MetalamaSettingsServices _settings;
        private readonly MetalamaLicenseRegistrationManager _registrationManager;

        public MetalamaLicenseManager(MetalamaSettingsServices settings, IServiceProvider serviceProvider)
        {
            this._settings = settings;
            // The service is cast to INotifyPropertyChanged on the next line. A service without
            // that interface throws InvalidCastException, and the manager is never built.
            this.LicenseRegistrationService = serviceProvider.GetRequiredBackstageService<global::Metalama.Backstage.Licensing.Registration.ILicenseRegistrationService>();

            ( (INotifyPropertyChanged) this.LicenseRegistrationService ).PropertyChanged += this.OnLicenseChanged;

            // The registration manager receives this instance as its parent. It reaches the
            // registration service assigned above through that parent.
            this._registrationManager = new MetalamaLicenseRegistrationManager( this );
            this.RegistrationManagers = new[] { this._registrationManager };
        }

        /// <summary>
        /// Any property change on the service raises Changed with empty args. The name of the
        /// property that changed is dropped.
        /// </summary>
        private void OnLicenseChanged( object? sender, PropertyChangedEventArgs e ) => this.Changed?.Invoke( this, EventArgs.Empty );

        internal global::Metalama.Backstage.Licensing.Registration.ILicenseRegistrationService LicenseRegistrationService { get; }

        /// <summary>
        /// Each enumeration creates fresh adapters, so the results reflect the service's current
        /// list but are not the same objects from one call to the next.
        /// </summary>
        public IEnumerable<ILicenseConfiguration> UserLicenses =>
            this.LicenseRegistrationService.RegisteredLicenses.Select( l => new LicenseConfigurationAdapter( this._registrationManager, l ) );

        public IEnumerable<ILicenseRegistrationManager> RegistrationManagers { get; }

        ISettingsServices ILicenseManager.Settings => this._settings;

        public event EventHandler<EventArgs>? Changed;

        public void LoadUserLicenses()
        {
        }
    }
}
