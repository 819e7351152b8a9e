/*
 * Gathers the settings services of the aspect framework into one object: application facts, user
 * settings read from and written to the current user's registry, session metrics and exception
 * reports that only reach the trace, web links, and a licence manager that registers nothing. The
 * constructor builds the licence manager with this instance. That manager builds one registration
 * manager, whose resources keep this instance and read SearchDirectories only when the licence
 * document is opened. Initialize can therefore come after construction, as long as it comes before
 * that lookup.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using PostSharp.Extensibility;
using PostSharp.Settings.Abstractions;

namespace PostSharp.Settings.SollaRen
{
    /// <summary>
    /// The settings services of the aspect framework: user settings kept in the user's registry, metrics,
    /// exception reports (traced, sent nowhere), web links and licences.
    /// </summary>
    public sealed class PostSharpSettingsServices : ISettingsServices
    {
        /// <summary>
        /// The licence manager is created here, not in an initializer, because it needs this
        /// instance.
        /// </summary>
        public PostSharpSettingsServices()
        {
            this.LicenseManager = new PostSharpLicenseManager( this );
        }

        /// <summary>The folders where the settings files (such as the licence document) are looked up.</summary>
        public IReadOnlyList<string> SearchDirectories { get; private set; } = Array.Empty<string>();

        /// <summary>
        /// The snapshot keeps later changes to the caller's sequence out of the lookup, and each
        /// call replaces the previous list. Until the first call the list is empty, so
        /// GetLicenseDocument throws FileNotFoundException.
        /// </summary>
        public void Initialize( IEnumerable<string> searchDirectories ) => this.SearchDirectories = searchDirectories.ToImmutableArray();

        public IApplicationInfo ApplicationInfo { get; } = new PostSharpApplicationInfo();

        public IUserSettings UserSettings { get; } = new PostSharpUserSettings();

        public IMetricsUtilities MetricsUtilities { get; } = new PostSharpMetricsUtilities();

        public IExceptionPackager ExceptionPackager { get; } = new PostSharpExceptionPackager();

        public IWebLinks WebLinks { get; } = new PostSharpWebLinks();

        public ILicenseManager LicenseManager { get; }

        private sealed class PostSharpApplicationInfo : IApplicationInfo
        {
            /// <summary>
            /// The null-forgiving operator assumes the assembly name carries a version.
            /// </summary>
            public string Version => typeof(PostSharpSettingsServices).Assembly.GetName().Version!.ToString();

            public string ProductName => "PostSharp";

            public ProductCode ProductCode => ProductCode.PostSharp;
        }

        private sealed class PostSharpWebLinks : IWebLinks
        {
            public string TrialCustomerSuccess => "https://vendor.example/links/postsharp-trial-customer-success";
        }
    }

    /// <summary>
    /// User settings of the aspect framework, as values of the registry key <see cref="KeyName"/>.
    /// </summary>
    internal sealed class PostSharpUserSettings : IUserSettings
    {
        /// <summary>
        /// Each property is a string value under this key, named after the property.
        /// </summary>
        internal const string KeyName = @"Software\PostSharp\UserSettings";

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// The key is opened read-only on every read, so values written by another process are seen
        /// at once. The result is null when the key or the value is missing, or when the value is
        /// not a string.
        /// </summary>
        private static string? Read( string name )
        {
            using var key = Registry.CurrentUser.OpenSubKey( KeyName );

            return key?.GetValue( name ) as string;
        }

        /// <summary>
        /// CreateSubKey opens the key for writing or creates it. Null deletes the value, and a
        /// missing value is no error since throwOnMissingValue is false. Other values are stored
        /// through ToString, so enums are stored by name and booleans as True or False, which the
        /// readers parse back.
        /// </summary>
        private void Write( string name, object? value )
        {
            using ( var key = Registry.CurrentUser.CreateSubKey( KeyName ) )
            {
                if ( value == null )
                {
                    key.DeleteValue( name, false );
                }
                else
                {
                    key.SetValue( name, value.ToString() );
                }
            }

            // The event is raised after the key is closed, with the value name, even when the
            // stored value did not change.
            this.PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( name ) );
        }

        /// <summary>
        /// Prompt is used when the value is missing or does not parse; Enum.TryParse on null
        /// returns false.
        /// </summary>
        private static AbstractReportingAction ReadAction( string name )
            => Enum.TryParse<AbstractReportingAction>( Read( name ), out var value ) ? value : AbstractReportingAction.Prompt;

        /// <summary>
        /// The default is used when the value is missing or is not a boolean.
        /// </summary>
        private static bool? ReadBool( string name, bool? defaultValue ) => bool.TryParse( Read( name ), out var value ) ? value : defaultValue;

        public AbstractReportingAction UsageReportingAction
        {
            get => ReadAction( nameof(this.UsageReportingAction) );
            set => this.Write( nameof(this.UsageReportingAction), value );
        }

        public AbstractReportingAction ExceptionReportingAction
        {
            get => ReadAction( nameof(this.ExceptionReportingAction) );
            set => this.Write( nameof(this.ExceptionReportingAction), value );
        }

        public AbstractReportingAction PerformanceProblemReportingAction
        {
            get => ReadAction( nameof(this.PerformanceProblemReportingAction) );
            set => this.Write( nameof(this.PerformanceProblemReportingAction), value );
        }

        public bool? WarnAboutSubscriptionExpiration
        {
            // Setting null deletes the value, so this reads as true again.
            get => ReadBool( nameof(this.WarnAboutSubscriptionExpiration), true );
            set => this.Write( nameof(this.WarnAboutSubscriptionExpiration), value );
        }

        public bool? WarnAboutLicenseExpiration
        {
            get => ReadBool( nameof(this.WarnAboutLicenseExpiration), true );
            set => this.Write( nameof(this.WarnAboutLicenseExpiration), value );
        }

        public string AffectedProductNames => "PostSharp";

        public bool? WelcomePageOpened
        {
            // Unlike the two warnings, this defaults to false when nothing is stored.
            get => ReadBool( nameof(this.WelcomePageOpened), false );
            set => this.Write( nameof(this.WelcomePageOpened), value );
        }

        /// <summary>
        /// A null property name tells data binding that every property may have changed.
        /// </summary>
        public void Refresh() => this.PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( null ) );

        /// <summary>
        /// Writes a new GUID as its string form under the DeviceId value and raises PropertyChanged
        /// for that name.
        /// </summary>
        public void ResetDeviceId() => this.Write( "DeviceId", Guid.NewGuid() );
    }

    /// <summary>
    /// Counts feature usage and exceptions of the session; a flush writes them to the trace when the user
    /// lets usage be reported.
    /// </summary>
    internal sealed class PostSharpMetricsUtilities : IMetricsUtilities
    {
        /// <summary>
        /// A set, so a feature reported many times between flushes appears once. It is locked
        /// because reports may come from several threads.
        /// </summary>
        private readonly HashSet<string> _features = new();
        /// <summary>
        /// Updated with Interlocked and never cleared, so the count covers the whole session.
        /// </summary>
        private int _exceptions;

        public void ReportFeatureUsage( string feature )
        {
            lock ( this._features )
            {
                this._features.Add( feature );
            }
        }

        public void IncrementExceptionsPerSessionCount() => System.Threading.Interlocked.Increment( ref this._exceptions );

        /// <summary>
        /// The features are joined and cleared under one lock, so a feature reported during a flush
        /// goes to this flush or the next, never to both. With features A and B and three
        /// exceptions, the trace reads "Feature usage: [A,B], exceptions: 3.", and the names follow
        /// the set's enumeration order. The line is written only when
        /// TraceUtility.TraceInformationEnabled is set.
        /// </summary>
        public void FlushFeatureUsage( bool isIntermediate )
        {
            string features;

            lock ( this._features )
            {
                features = string.Join( ",", this._features );
                this._features.Clear();
            }

            TraceUtility.TraceInformation( "Feature usage: [{0}], exceptions: {1}.", features, this._exceptions );
        }
    }

    /// <summary>
    /// Writes the exceptions to report to the trace; nothing is uploaded.
    /// </summary>
    internal sealed class PostSharpExceptionPackager : IExceptionPackager
    {
        /// <summary>
        /// Errors are traced whatever the trace settings, and the report kind defaults to the
        /// enum's zero value.
        /// </summary>
        public void ReportException( Exception exception, AbstractExceptionReportingKind reportKind = default )
            => TraceUtility.TraceError( "{0}: {1}", reportKind, exception );

        /// <summary>
        /// Exceptions that ExceptionHandler.IsCancellationException treats as cancellation are not
        /// reported.
        /// </summary>
        public bool ShouldReportException( Exception exception ) => !ErrorHandling.ExceptionHandler.IsCancellationException( exception );
    }

    /// <summary>
    /// The licences of the aspect framework. The licence service is not available here: no licence is
    /// registered, keys are not accepted, and no evaluation can be opened.
    /// </summary>
    internal sealed class PostSharpLicenseManager : ILicenseManager
    {
        /// <summary>
        /// Builds exactly one registration manager, which keeps this manager as its parent.
        /// </summary>
        public PostSharpLicenseManager( PostSharpSettingsServices settings )
        {
            this.Settings = settings;
            this.RegistrationManagers = new[] { new PostSharpLicenseRegistrationManager( this ) };
        }

        public ISettingsServices Settings { get; }

        public IEnumerable<ILicenseConfiguration> UserLicenses => Array.Empty<ILicenseConfiguration>();

        public IEnumerable<ILicenseRegistrationManager> RegistrationManagers { get; }

        public event EventHandler<EventArgs>? Changed;

        /// <summary>
        /// No licences are loaded; raising Changed only lets listeners refresh against the empty
        /// list.
        /// </summary>
        public void LoadUserLicenses() => this.Changed?.Invoke( this, EventArgs.Empty );
    }

    /// <summary>
    /// Every registration fails with _unavailable, and both prototype factories throw
    /// NotSupportedException. In RegisterLicenseProcess the trial and free-edition flows therefore
    /// throw from GetPartsAsync. In the key flow the server check is skipped, and TryParse fails
    /// with "The license key is not valid."
    /// </summary>
    internal sealed class PostSharpLicenseRegistrationManager : ILicenseRegistrationManager
    {
        private const string _unavailable = "The licence service is not available: no licence can be registered.";

        public PostSharpLicenseRegistrationManager( PostSharpLicenseManager parent )
        {
            this.ParentManager = parent;
            // The cast holds because PostSharpLicenseManager's only constructor takes a
            // PostSharpSettingsServices.
            this.Resources = new PostSharpLicenseRegistrationResources( (PostSharpSettingsServices) parent.Settings );
        }

        public ILicenseRegistrationResources Resources { get; }

        public ProductFamily ProductFamily => ProductFamily.PostSharp;

        public ILicenseManager ParentManager { get; }

        public bool SupportsLicenseServer => false;

        public IEnumerable<NewsletterOffer> NewsletterOffers => Array.Empty<NewsletterOffer>();

        public bool HasEmailCourse => false;

        public BrandingResources Branding => SollaRen.Resources.PostSharpBranding.Instance;

        /// <summary>
        /// Because this is always false, RegisterLicenseProcess stops with its "cannot be used
        /// with" message for any licence it holds.
        /// </summary>
        public bool CanInstallLicense( ILicense license ) => false;

        public void CloseEvaluationMode() { }

        public void CloseProcesses() { }

        public ILicense CreateEvaluationLicensePrototype() => throw new NotSupportedException( _unavailable );

        public ILicense CreateFreeLicensePrototype() => throw new NotSupportedException( _unavailable );

        public AbstractEvaluationPeriodStatus GetEvaluationPeriodStatus() => AbstractEvaluationPeriodStatus.Unavailable;

        public string GetReportedLicenseType() => "None";

        public bool IsLicenseServerUrl( string value, out string? errorMessage )
        {
            errorMessage = null;
            return false;
        }

        public bool TryParse( string licenseString, out ILicense? license )
        {
            license = null;
            return false;
        }

        public bool TestLicenseServer( string licenseServerUrl, out string? errorMessage, out ILicense? license )
        {
            errorMessage = _unavailable;
            license = null;
            return false;
        }

        /// <summary>
        /// The failure is reported as an error message on the sink, under the given code, instead
        /// of being thrown.
        /// </summary>
        public void TryGetLease( IMessageSink messageSink, ILicenseConfiguration licenseConfiguration, bool cached )
            => messageSink.Write( "PS0272", SeverityType.Error, _unavailable );

        public bool TryOpenEvaluationMode( out ILicense? license )
        {
            license = null;
            return false;
        }

        public bool TryRegisterLicense( ILicense? license, out string? errorMessage, out bool mustCloseProcessesManually )
        {
            errorMessage = _unavailable;
            mustCloseProcessesManually = false;
            return false;
        }

        public bool TryRegisterLicenseServer( string url, out string? errorMessage, out bool mustCloseProcessesManually )
        {
            errorMessage = _unavailable;
            mustCloseProcessesManually = false;
            return false;
        }

        public void UnregisterLicense( string licenseString ) { }
    }

    internal sealed class PostSharpLicenseRegistrationResources : ILicenseRegistrationResources
    {
        private readonly PostSharpSettingsServices _settings;

        public PostSharpLicenseRegistrationResources( PostSharpSettingsServices settings ) => this._settings = settings;

        public string ProductFamilyName => "PostSharp";

        public string HighestProductEditionName => "PostSharp Ultimate";

        /// <summary>Opens the licence document found in the first search directory that holds it.</summary>
        public Stream GetLicenseDocument()
        {
            // Directories are tried in list order, and the first that holds the file wins: if both
            // the first and second directory hold it, the file in the first is opened.
            // FirstOrDefault gives null when none holds it.
            var path = this._settings.SearchDirectories.Select( d => Path.Combine( d, this.LicenseDocumentPublicFileName ) ).FirstOrDefault( File.Exists );

            // The caller owns the returned stream and must dispose it.
            return path != null ? File.OpenRead( path ) : throw new FileNotFoundException( "The licence document was not found.", this.LicenseDocumentPublicFileName );
        }

        public string PurchaseWebLink => "https://vendor.example/links/postsharp-purchase";

        public string RegisterLicenseProcessTitle => "Select from the license options below to begin using PostSharp.";

        public string TryHighestEditionProcessTitle => "Begin Your Trial.";

        public string StartFreeTitle => "Use PostSharp Essentials";

        public string StartFreeDescription => "Start using the free edition of PostSharp.";

        public string TryHighestEditionTitle => "Try PostSharp Ultimate";

        public string TryHighestEditionDescription => "Start your evaluation of PostSharp Ultimate.";

        public string LicenseDocumentPublicFileName => "License and Support Agreement for PostSharp and Metalama.md";
    }
}

namespace PostSharp.Settings.SollaRen.Resources
{
    /// <summary>
    /// Names and images of the aspect framework in the settings UI.
    /// </summary>
    public sealed class PostSharpBranding : BrandingResources
    {
        /// <summary>
        /// The private constructor makes this the only instance.
        /// </summary>
        public static readonly PostSharpBranding Instance = new();

        private PostSharpBranding() { }

        public override string ProductName => "PostSharp";
    }
}
