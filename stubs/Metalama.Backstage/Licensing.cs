// Small working replacement of the second framework's backstage licensing (Metalama.Backstage.Licensing),
// written from its callers. The licensing service is not available here: it finds no licence and refuses
// every registration and every key.
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Metalama.Backstage.Licensing
{
    public enum LicenseType { Unknown, Free, Evaluation, Personal, PerUser, Site, Global, Anonymous }

    public enum LicenseProduct { None, Free, Starter, Professional, Ultimate, Enterprise, Platform }

    public enum LicenseGeneration { Unknown, First, Second }

    public enum CommunityLicenseReason { NotSpecified, Individual, EducationalOrNonCommercial, SmallBusiness, OpenSource }
}

namespace Metalama.Backstage.Licensing.Registration
{
    using Metalama.Backstage.Licensing;

    /// <summary>What a registered licence says about itself.</summary>
    public sealed class LicenseRegistrationProperties
    {
        public string LicenseString { get; init; } = "";

        public string Description { get; init; } = "";

        public int? LicenseId { get; init; }

        public string Licensee { get; init; } = "";

        public DateTime? ValidTo { get; init; }

        public DateTime? SubscriptionEndDate { get; init; }

        public LicenseGeneration Generation { get; init; }

        public string? UniqueId { get; init; }

        public LicenseType LicenseType { get; init; }

        public LicenseProduct Product { get; init; }

        public bool Auditable { get; init; }
    }

    public sealed class LicenseRegistrationResult
    {
        private LicenseRegistrationResult( bool isSuccess, string? errorMessage, LicenseRegistrationProperties? registeredLicense )
        {
            this.IsSuccess = isSuccess;
            this.ErrorMessage = errorMessage;
            this.RegisteredLicense = registeredLicense;
        }

        public bool IsSuccess { get; }

        public string? ErrorMessage { get; }

        public LicenseRegistrationProperties? RegisteredLicense { get; }

        public static LicenseRegistrationResult Failure( string errorMessage ) => new( false, errorMessage, null );
    }

    public interface ILicenseRegistrationService
    {
        IEnumerable<LicenseRegistrationProperties> RegisteredLicenses { get; }

        bool CanRegisterTrialEdition { get; }

        LicenseRegistrationResult ValidateLicenseKey( string licenseKey );

        LicenseRegistrationResult ParseLicenseKey( string licenseKey );

        LicenseRegistrationResult RegisterLicense( string licenseKey );

        LicenseRegistrationResult RegisterTrialEdition();

        LicenseRegistrationResult RegisterCommunityEdition( CommunityLicenseReason reason );

        void RemoveLicenses();
    }

    /// <summary>The licensing service as it is here: no licence is registered, and none can be.</summary>
    internal sealed class LicenseRegistrationService : ILicenseRegistrationService, INotifyPropertyChanged
    {
        private const string _unavailable = "The licensing service is not available: no licence can be registered.";

        public event PropertyChangedEventHandler? PropertyChanged;

        public IEnumerable<LicenseRegistrationProperties> RegisteredLicenses => Array.Empty<LicenseRegistrationProperties>();

        public bool CanRegisterTrialEdition => false;

        public LicenseRegistrationResult ValidateLicenseKey( string licenseKey ) => LicenseRegistrationResult.Failure( _unavailable );

        public LicenseRegistrationResult ParseLicenseKey( string licenseKey ) => LicenseRegistrationResult.Failure( _unavailable );

        public LicenseRegistrationResult RegisterLicense( string licenseKey ) => LicenseRegistrationResult.Failure( _unavailable );

        public LicenseRegistrationResult RegisterTrialEdition() => LicenseRegistrationResult.Failure( _unavailable );

        public LicenseRegistrationResult RegisterCommunityEdition( CommunityLicenseReason reason ) => LicenseRegistrationResult.Failure( _unavailable );

        public void RemoveLicenses() => this.PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( nameof(this.RegisteredLicenses) ) );
    }
}

namespace Metalama.Backstage.Licensing
{
    /// <summary>What a feature requires of the user's licence.</summary>
    public sealed class LicenseRequirement
    {
        private LicenseRequirement( string name ) => this.Name = name;

        public string Name { get; }

        /// <summary>Met by any licence, the free community edition included.</summary>
        public static LicenseRequirement Free { get; } = new( nameof(Free) );
    }
}

namespace Metalama.Backstage.Licensing.Consumption.Sources
{
    /// <summary>Where a licence comes from; a flag set.</summary>
    [Flags]
    public enum LicenseSourceKind { None = 0, UserProfile = 1, Environment = 2, Project = 4, Unattended = 8 }
}

namespace Metalama.Backstage.Licensing.Consumption
{
    using Metalama.Backstage.Licensing.Consumption.Sources;

    /// <summary>How licences are looked for and consumed.</summary>
    public sealed record LicenseConsumptionOptions
    {
        public static LicenseConsumptionOptions Default { get; } = new();

        public TimeSpan SubscriptionGracePeriod { get; init; }

        public string? ProjectName { get; init; }

        public string? ProjectLicenseKey { get; init; }

        public LicenseSourceKind IgnoredLicenseSources { get; init; }
    }

    public interface ILicenseConsumer
    {
        /// <summary>Whether a licence meets the requirement; <paramref name="suppressConsumption"/> checks without recording.</summary>
        bool TryConsume( LicenseRequirement requirement, bool suppressConsumption = false );
    }

    public interface ILicenseConsumptionService
    {
        event Action? Changed;

        ILicenseConsumer CreateConsumer( LicenseConsumptionOptions options );
    }

    /// <summary>The licence consumption as it is here: no licence is found, so no requirement is met.</summary>
    internal sealed class LicenseConsumptionService : ILicenseConsumptionService, ILicenseConsumer
    {
        public event Action? Changed;

        /// <summary>
        /// This stub ignores the options and hands back itself, so a project licence key or ignored
        /// licence sources change nothing; the public service builds its consumer from these
        /// options.
        /// </summary>
        public ILicenseConsumer CreateConsumer( LicenseConsumptionOptions options ) => this;

        public bool TryConsume( LicenseRequirement requirement, bool suppressConsumption = false ) => false;
    }
}
