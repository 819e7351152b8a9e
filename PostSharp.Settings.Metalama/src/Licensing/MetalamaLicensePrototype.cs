/*
 * Placeholder license for a free or evaluation registration that has no key yet. The registration
 * manager creates it, and TryRegisterLicense turns it into a real registration based on
 * LicenseType. Most identity members throw NotSupportedException, so callers must check
 * IsPrototype before reading them.
 */
using System;
using PostSharp.Settings.Abstractions;

namespace PostSharp.Settings.Metalama.Licensing
{
    public class MetalamaLicensePrototype : ILicense
    {
        public MetalamaLicensePrototype( global::Metalama.Backstage.Licensing.LicenseType licenseType )
        {
            // Only Free and Evaluation are accepted. TryRegisterLicense relies on this, because
            // every prototype then matches one of its two prototype arms.
            if ( licenseType is not (global::Metalama.Backstage.Licensing.LicenseType.Free or global::Metalama.Backstage.Licensing.LicenseType.Evaluation) )
            {
                throw new ArgumentOutOfRangeException( nameof( licenseType ) );
            }

            this.LicenseType = licenseType;
        }

        public global::Metalama.Backstage.Licensing.LicenseType LicenseType { get; }

        /// <summary>
        /// Set by the caller before registration. TryRegisterLicense passes it to
        /// RegisterCommunityEdition for Free prototypes.
        /// </summary>
        public global::Metalama.Backstage.Licensing.CommunityLicenseReason CommunityLicenseReason { get; set; }

        public string Description => throw new NotSupportedException();

        public int LicenseId => throw new NotSupportedException();

        public string Licensee => throw new NotSupportedException();

        public DateTime? ValidTo => throw new NotSupportedException();

        public DateTime? ToolingValidTo => null;

        public DateTime? SubscriptionEndDate => throw new NotSupportedException();

        public Guid? LicenseUniqueId => throw new NotSupportedException();

        public bool IsEvaluationLicense => this.LicenseType == global::Metalama.Backstage.Licensing.LicenseType.Evaluation;

        public bool IsHighestProductEdition => throw new NotSupportedException();

        public bool IsAudited => true;

        /// <summary>
        /// Returning true lets prototypes pass the first check in TryRegisterLicense.
        /// </summary>
        public bool CanBeInstalledInUserProfile => true;

        public bool IsPrototype => true;

        public bool IsFreeEdition => this.LicenseType == global::Metalama.Backstage.Licensing.LicenseType.Free;

        public string LicenseString => throw new NotSupportedException();

        public bool Validate( out string? errorDescription )
        {
            throw new NotSupportedException();
        }
    }
}
