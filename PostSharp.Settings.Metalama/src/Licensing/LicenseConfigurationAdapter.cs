/*
 * Wraps one registered license from the backstage registration service as a read-only license
 * configuration. It exposes the license through a LicenseAdapter and reports no license server or
 * lease.
 */
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Abstractions;

namespace PostSharp.Settings.Metalama.Licensing
{
    [Immutable]
    internal class LicenseConfigurationAdapter : ILicenseConfiguration
    {
        public LicenseConfigurationAdapter( MetalamaLicenseRegistrationManager licenseManager, global::Metalama.Backstage.Licensing.Registration.LicenseRegistrationProperties underlying )
        {
            this.Underlying = underlying;
            this.Manager = licenseManager;
            // The cast holds when the registration manager came from MetalamaLicenseManager, whose
            // ParentManager is that same object. Any other parent throws InvalidCastException
            // here.
            this.License = new LicenseAdapter( ( (MetalamaLicenseManager) licenseManager.ParentManager ).LicenseRegistrationService, underlying, false );
        }

        public global::Metalama.Backstage.Licensing.Registration.LicenseRegistrationProperties Underlying { get; }

        public ILicenseRegistrationManager Manager { get; }

        public bool IsLicenseServerUrl => false;

        public ILicenseLease? LicenseLease => null;

        public ILicense License { get; }

        public string LicenseString => this.Underlying.LicenseString;

        public string Source => "Metalama";
    }
}
