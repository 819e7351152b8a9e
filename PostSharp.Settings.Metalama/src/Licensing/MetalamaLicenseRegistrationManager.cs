/*
 * Carries out license registration operations for the license manager on top of the parent's
 * backstage registration service. Prototype licenses are matched by type and LicenseType. Real
 * licenses are validated, parsed or registered through their license key string. Results from the
 * service are wrapped in LicenseAdapter objects. License server and lease operations are not
 * supported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PostSharp.Extensibility;
using PostSharp.Settings.Abstractions;

namespace PostSharp.Settings.Metalama.Licensing
{
    internal class MetalamaLicenseRegistrationManager : ILicenseRegistrationManager
    {
        /// <summary>
        /// Kept as the concrete type so the registration service can be reached without a cast.
        /// </summary>
        private readonly MetalamaLicenseManager _parent;

        public ILicenseRegistrationResources Resources { get; } = new MetalamaLicenseRegistrationResources();

        public MetalamaLicenseRegistrationManager( MetalamaLicenseManager parent )
        {
            this._parent = parent;
            // The same object as _parent. LicenseConfigurationAdapter casts this property back to
            // MetalamaLicenseManager.
            this.ParentManager = parent;
        }

        public ProductFamily ProductFamily => ProductFamily.Metalama;

        public ILicenseManager ParentManager { get; }

        public bool SupportsLicenseServer => false;

        /// <summary>
        /// A new array is built on each read. The first argument of each offer is its identifier.
        /// </summary>
        public IEnumerable<NewsletterOffer> NewsletterOffers => new[]
        {
            new NewsletterOffer(
                "metalama-news",
                "Subscribe to the Metalama newsletter.",
                "One or two emails per month. You can unsubscribe at any time." ),
            new NewsletterOffer(
                "metalama-course",
                "Subscribe to the Metalama e-mail course.",
                "Daily emails, each about a new feature or use case of Metalama. You can unsubscribe at any time." )
        };

        public bool HasEmailCourse => true;

        public BrandingResources Branding => MetalamaBranding.Instance;

        /// <summary>
        /// A prototype is accepted only if it is this module's prototype type. Any other license is
        /// accepted when the service validates its key string. That path assumes a non-prototype
        /// license has a non-null LicenseString.
        /// </summary>
        public bool CanInstallLicense( ILicense abstractLicense )
        {
            if ( abstractLicense.IsPrototype )
            {
                return abstractLicense is MetalamaLicensePrototype;
            }
            else
            {
                return this._parent.LicenseRegistrationService.ValidateLicenseKey( abstractLicense.LicenseString! ).IsSuccess;
            }
        }

        public void CloseEvaluationMode()
        {
            // RemoveLicenses takes no arguments, so this clears every registered license, not only
            // an evaluation one.
            this._parent.LicenseRegistrationService.RemoveLicenses();
        }

        public void CloseProcesses()
        {
        }

        public ILicense CreateEvaluationLicensePrototype()
        {
            return new MetalamaLicensePrototype( global::Metalama.Backstage.Licensing.LicenseType.Evaluation );
        }

        public ILicense CreateFreeLicensePrototype()
        {
            return new MetalamaLicensePrototype( global::Metalama.Backstage.Licensing.LicenseType.Free );
        }

        /// <summary>
        /// Order matters: if the service can still register a trial, the result is Available even
        /// when an evaluation license is already present. Active needs an Evaluation entry among
        /// the registered licenses. Otherwise the result is Unavailable.
        /// </summary>
        public AbstractEvaluationPeriodStatus GetEvaluationPeriodStatus()
        {
            if ( this._parent.LicenseRegistrationService.CanRegisterTrialEdition )
            {
                return AbstractEvaluationPeriodStatus.Available;
            }
            else if ( this._parent.LicenseRegistrationService.RegisteredLicenses.Any( l => l.LicenseType == global::Metalama.Backstage.Licensing.LicenseType.Evaluation ) )
            {
                return AbstractEvaluationPeriodStatus.Active;
            }
            else
            {
                return AbstractEvaluationPeriodStatus.Unavailable;
            }
        }

        public string GetReportedLicenseType()
        {
            throw new NotSupportedException( "Used when showing welcome page, that is not shown by VSX for Metalama." );
        }

        /// <summary>
        /// No license server is supported, so every value is rejected with a null message.
        /// </summary>
        public bool IsLicenseServerUrl( string value, out string? errorMessage )
        {
            errorMessage = null;
            return false;
        }

        /// <summary>
        /// On a parse failure, license stays null and false is returned. On success, the parsed
        /// license is wrapped with a false flag, just as in LicenseConfigurationAdapter.
        /// </summary>
        public bool TryParse( string licenseString, out ILicense? license )
        {
            license = null;

            var result = this._parent.LicenseRegistrationService.ParseLicenseKey( licenseString );

            if ( !result.IsSuccess )
            {
                return false;
            }

            license = new LicenseAdapter( this._parent.LicenseRegistrationService, result.RegisteredLicense, false );

            return true;
        }

        public bool TestLicenseServer( string licenseServerUrl, out string? errorMessage, out ILicense? license )
        {
            throw new NotSupportedException();
        }

        public void TryGetLease( IMessageSink messageSink, ILicenseConfiguration licenseConfiguration, bool cached )
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Registers a trial through the service. Unlike the other wrapping paths, the resulting
        /// adapter is built with true as its flag.
        /// </summary>
        public bool TryOpenEvaluationMode( out ILicense? license )
        {
            var result = this._parent.LicenseRegistrationService.RegisterTrialEdition();

            if ( !result.IsSuccess )
            {
                license = null;
                return false;
            }

            license = new LicenseAdapter( this._parent.LicenseRegistrationService, result.RegisteredLicense, true );

            return true;
        }

        /// <summary>
        /// mustCloseProcessesManually is always false. A license that cannot be installed in the
        /// user profile is rejected before the switch. The switch then picks the registration path.
        /// Evaluation prototypes open evaluation mode and report a fixed message on failure. Free
        /// prototypes register the community edition with their reason and report the service's
        /// message. For example, a Free prototype with a reason set goes to the second arm. Any
        /// other license is registered by its key string.
        /// </summary>
        public bool TryRegisterLicense( ILicense? license, out string? errorMessage, out bool mustCloseProcessesManually )
        {
            mustCloseProcessesManually = false;

            if ( license != null && !license.CanBeInstalledInUserProfile )
            {
                errorMessage = "This kind of license cannot be installed in the user profile.";
                return false;
            }

            switch ( license )
            {
                case MetalamaLicensePrototype { LicenseType: global::Metalama.Backstage.Licensing.LicenseType.Evaluation }:
                    // The adapter produced by TryOpenEvaluationMode is discarded; only success
                    // matters here.
                    if ( !this.TryOpenEvaluationMode( out _ ) )
                    {
                        errorMessage = "Could not open the evaluation mode.";
                        return false;
                    }

                    break;

                case MetalamaLicensePrototype { LicenseType: global::Metalama.Backstage.Licensing.LicenseType.Free } communityLicense:
                    {
                        var result = this._parent.LicenseRegistrationService.RegisterCommunityEdition( communityLicense.CommunityLicenseReason );

                        if ( !result.IsSuccess )
                        {
                            errorMessage = result.ErrorMessage;
                            return false;
                        }
                    }

                    break;

                default:
                    {
                        var result = this._parent.LicenseRegistrationService.RegisterLicense( license!.LicenseString! );

                        if ( !result.IsSuccess )
                        {
                            errorMessage = result.ErrorMessage;
                            return false;
                        }
                    }

                    break;
            }

            errorMessage = null;
            return true;
        }

        public bool TryRegisterLicenseServer( string url, out string? errorMessage, out bool mustCloseProcessesManually )
        {
            throw new NotSupportedException();
        }

        public void UnregisterLicense( string licenseLicenseString )
        {
            // The string argument is not passed on. As in CloseEvaluationMode, all registered
            // licenses are removed.
            this._parent.LicenseRegistrationService.RemoveLicenses();
        }
    }
}
