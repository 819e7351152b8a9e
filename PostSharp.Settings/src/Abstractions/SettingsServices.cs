using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

namespace PostSharp.Settings.Abstractions
{
    public enum ProductCode
    {
        None,
        PostSharp,
        PostSharpPurchased,
        PostSharpUltimate,
        PostSharpLicenseServer,
        Essentials,
        Free,
        Enterprise,
        Ultimate,
        Metalama,
        VisualStudioExtension
    }

    public enum AbstractReportingAction
    {
        Default,
        Report,
        Hide,
        Prompt
    }

    public enum AbstractExceptionReportingKind
    {
        Unknown,
        Exception,
        PerformanceProblem
    }

    public enum AbstractEvaluationPeriodStatus
    {
        Unavailable,
        Available,
        Active
    }

    public enum ProductFamily
    {
        PostSharp,
        Metalama
    }

    /// <summary>
    /// The product that the settings serve.
    /// </summary>
    public interface IApplicationInfo
    {
        string Version { get; }

        string ProductName { get; }

        ProductCode ProductCode { get; }
    }

    /// <summary>
    /// Usage metrics of the extension's features.
    /// </summary>
    public interface IMetricsUtilities
    {
        void ReportFeatureUsage( string feature );

        void FlushFeatureUsage( bool forceFlush );

        void IncrementExceptionsPerSessionCount();
    }

    /// <summary>
    /// Reports exceptions that the product does not handle.
    /// </summary>
    public interface IExceptionPackager
    {
        void ReportException( Exception exception, AbstractExceptionReportingKind reportKind = default );

        bool ShouldReportException( Exception exception );
    }

    /// <summary>
    /// Web addresses that the settings UI opens.
    /// </summary>
    public interface IWebLinks
    {
        string TrialCustomerSuccess { get; }
    }

    /// <summary>
    /// The user's choices: telemetry, notifications, welcome page.
    /// </summary>
    public interface IUserSettings : INotifyPropertyChanged
    {
        AbstractReportingAction UsageReportingAction { get; set; }

        AbstractReportingAction ExceptionReportingAction { get; set; }

        AbstractReportingAction PerformanceProblemReportingAction { get; set; }

        bool? WarnAboutSubscriptionExpiration { get; set; }

        bool? WarnAboutLicenseExpiration { get; set; }

        string AffectedProductNames { get; }

        bool? WelcomePageOpened { get; set; }

        void Refresh();

        void ResetDeviceId();
    }

    /// <summary>
    /// The services that the settings library hands out to the rest of the product.
    /// </summary>
    public interface ISettingsServices
    {
        IApplicationInfo ApplicationInfo { get; }

        IUserSettings UserSettings { get; }

        IMetricsUtilities MetricsUtilities { get; }

        IExceptionPackager ExceptionPackager { get; }

        IWebLinks WebLinks { get; }

        ILicenseManager LicenseManager { get; }
    }

    /// <summary>
    /// Holds the settings services of the process, set once at start-up.
    /// </summary>
    public static class SettingsServices
    {
        private static ISettingsServices? _instance;

        public static ISettingsServices Instance
        {
            get => _instance ?? throw new InvalidOperationException( "The settings services have not been initialized." );
            set => _instance = value;
        }
    }

    /// <summary>
    /// A licence, parsed from its key, or a prototype of a free or evaluation licence still to be registered.
    /// </summary>
    public interface ILicense
    {
        string Description { get; }

        int LicenseId { get; }

        string Licensee { get; }

        DateTime? ValidTo { get; }

        DateTime? ToolingValidTo { get; }

        DateTime? SubscriptionEndDate { get; }

        Guid? LicenseUniqueId { get; }

        bool IsEvaluationLicense { get; }

        bool IsHighestProductEdition { get; }

        bool IsAudited { get; }

        bool CanBeInstalledInUserProfile { get; }

        bool IsPrototype { get; }

        bool IsFreeEdition { get; }

        string LicenseString { get; }

        bool Validate( out string? errorDescription );
    }

    /// <summary>
    /// A lease of a licence from a licence server.
    /// </summary>
    public interface ILicenseLease
    {
    }

    /// <summary>
    /// A licence as it is registered for the user.
    /// </summary>
    public interface ILicenseConfiguration
    {
        ILicenseRegistrationManager Manager { get; }

        bool IsLicenseServerUrl { get; }

        ILicenseLease? LicenseLease { get; }

        ILicense License { get; }

        string LicenseString { get; }

        string Source { get; }
    }

    /// <summary>
    /// An offer to subscribe to a newsletter while registering a licence.
    /// </summary>
    public sealed class NewsletterOffer
    {
        public NewsletterOffer( string id, string title, string description )
        {
            this.Id = id;
            this.Title = title;
            this.Description = description;
        }

        public string Id { get; }

        public string Title { get; }

        public string Description { get; }
    }

    /// <summary>
    /// Texts and documents of the licence registration of a product family.
    /// </summary>
    public interface ILicenseRegistrationResources
    {
        string ProductFamilyName { get; }

        string HighestProductEditionName { get; }

        Stream GetLicenseDocument();

        string PurchaseWebLink { get; }

        string RegisterLicenseProcessTitle { get; }

        string TryHighestEditionProcessTitle { get; }

        string StartFreeTitle { get; }

        string StartFreeDescription { get; }

        string TryHighestEditionTitle { get; }

        string TryHighestEditionDescription { get; }

        string LicenseDocumentPublicFileName { get; }
    }

    /// <summary>
    /// Registers the licences of one product family.
    /// </summary>
    public interface ILicenseRegistrationManager
    {
        ILicenseRegistrationResources Resources { get; }

        ProductFamily ProductFamily { get; }

        ILicenseManager ParentManager { get; }

        bool SupportsLicenseServer { get; }

        IEnumerable<NewsletterOffer> NewsletterOffers { get; }

        bool HasEmailCourse { get; }

        BrandingResources Branding { get; }

        bool CanInstallLicense( ILicense license );

        void CloseEvaluationMode();

        void CloseProcesses();

        ILicense CreateEvaluationLicensePrototype();

        ILicense CreateFreeLicensePrototype();

        AbstractEvaluationPeriodStatus GetEvaluationPeriodStatus();

        string GetReportedLicenseType();

        bool IsLicenseServerUrl( string value, out string? errorMessage );

        bool TryParse( string licenseString, out ILicense? license );

        bool TestLicenseServer( string licenseServerUrl, out string? errorMessage, out ILicense? license );

        void TryGetLease( PostSharp.Extensibility.IMessageSink messageSink, ILicenseConfiguration licenseConfiguration, bool cached );

        bool TryOpenEvaluationMode( out ILicense? license );

        bool TryRegisterLicense( ILicense? license, out string? errorMessage, out bool mustCloseProcessesManually );

        bool TryRegisterLicenseServer( string url, out string? errorMessage, out bool mustCloseProcessesManually );

        void UnregisterLicense( string licenseString );
    }

    /// <summary>
    /// The licences of the user, and the managers that register them.
    /// </summary>
    public interface ILicenseManager
    {
        ISettingsServices Settings { get; }

        IEnumerable<ILicenseConfiguration> UserLicenses { get; }

        IEnumerable<ILicenseRegistrationManager> RegistrationManagers { get; }

        event EventHandler<EventArgs>? Changed;

        void LoadUserLicenses();
    }
}
