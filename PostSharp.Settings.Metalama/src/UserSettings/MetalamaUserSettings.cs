/*
 * Adapts Metalama's backstage configuration to the PostSharp user-settings contract. The
 * constructor resolves the configuration manager, a clock, the telemetry configuration service and
 * the welcome service, then subscribes to configuration file changes so listeners hear about every
 * stored update. Telemetry properties convert between the two reporting enums through extension
 * methods, and notification properties turn per-kind entries into a three-state bool. Reads query
 * the configuration on each access, and writes go through Update with a record copy made by
 * `with`.
 */
using PostSharp.Aspects;
using PostSharp.Settings.Abstractions;
using System;
using System.ComponentModel;
using Metalama.Backstage.Configuration;
using Metalama.Backstage.Extensibility;
using Metalama.Backstage.Infrastructure;
using Metalama.Backstage.Telemetry;
using Metalama.Backstage.UserInterface;
using Metalama.Backstage.Welcome;
using PostSharp.Settings.Metalama;
using PostSharp.Settings.Profiling;
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings.Metalama.UserSettings
{
    /// <summary>
    ///  Mapping between PostSharp's enums end Metalama's enums.
    /// </summary>
    static class MetalamaEnumMappings
    {
        /// <summary>
        /// Disable maps to Hide and Prompt to Prompt, so a stored value is written back as it was read.
        /// </summary>
        public static AbstractReportingAction ToAbstract( this ReportingAction reportingAction )
            => reportingAction switch
            {
                ReportingAction.Report => AbstractReportingAction.Report,
                ReportingAction.Disable => AbstractReportingAction.Hide,
                ReportingAction.Prompt => AbstractReportingAction.Prompt,
                _ => throw new ArgumentOutOfRangeException( nameof(reportingAction), reportingAction, null ),
            };

        /// <summary>
        /// Reverses ToAbstract, so Disable becomes Hide and comes back as Disable. Default has no
        /// ReportingAction counterpart and throws NotSupportedException, so a caller must pass a
        /// concrete choice.
        /// </summary>
        public static ReportingAction FromAbstract( this AbstractReportingAction reportingAction )
            => reportingAction switch
            {
                AbstractReportingAction.Hide => ReportingAction.Disable,
                AbstractReportingAction.Report => ReportingAction.Report,
                AbstractReportingAction.Prompt => ReportingAction.Prompt,
                AbstractReportingAction.Default => throw new NotSupportedException(),
                _ => throw new ArgumentOutOfRangeException( nameof(reportingAction), reportingAction, null ),
            };
    }

    public class MetalamaUserSettings : IUserSettings
    {
        private readonly IConfigurationManager _configurationManager;
        private readonly IDateTimeProvider _dateTimeProvider;
        private readonly ITelemetryConfigurationService _telemetryConfigurationService;
        private readonly WelcomeService _welcomeService;

        public MetalamaUserSettings( IServiceProvider serviceProvider )
        {
            this._configurationManager = serviceProvider.GetRequiredBackstageService<IConfigurationManager>();

            // Any writer of the configuration triggers this handler, including this instance's own
            // setters, so no setter raises PropertyChanged itself.
            this._configurationManager.ConfigurationFileChanged += this.OnConfigurationChanged;
            this._telemetryConfigurationService = serviceProvider.GetRequiredBackstageService<ITelemetryConfigurationService>();
            this._dateTimeProvider = serviceProvider.GetRequiredBackstageService<IDateTimeProvider>();
            this._welcomeService = serviceProvider.GetRequiredBackstageService<WelcomeService>();
        }

        /// <summary>
        /// Each read calls Get again, so values reflect the latest stored configuration rather than
        /// a snapshot taken at construction.
        /// </summary>
        private TelemetryConfiguration TelemetryConfiguration => this._configurationManager.Get<TelemetryConfiguration>();

        // Fetched on every access too, so the notification settings reflect the last update.
        private ToastNotificationsConfiguration ToastNotificationsConfiguration => this._configurationManager.Get<ToastNotificationsConfiguration>();

        private void OnConfigurationChanged( ConfigurationFile file )
        {
            // A null property name tells INotifyPropertyChanged listeners that every property may
            // have changed, because the handler cannot tell which setting the file change touched.
            this.PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( null ) );
        }

        #region Telemetry settings

        /// <summary>
        /// The setter replaces only UsageReportingAction in a copied record and leaves other
        /// telemetry fields as stored. Assigning Default throws from FromAbstract.
        /// </summary>
        public AbstractReportingAction UsageReportingAction
        {
            get => this.TelemetryConfiguration.UsageReportingAction.ToAbstract();

            set => this._configurationManager.Update<TelemetryConfiguration>( c => c with { UsageReportingAction = value.FromAbstract() } );
        }

        /// <summary>
        /// Same read and write pattern as UsageReportingAction, applied to the exception reporting
        /// field.
        /// </summary>
        public AbstractReportingAction ExceptionReportingAction
        {
            get => this.TelemetryConfiguration.ExceptionReportingAction.ToAbstract();

            set => this._configurationManager.Update<TelemetryConfiguration>( c => c with { ExceptionReportingAction = value.FromAbstract() } );
        }

        /// <summary>
        /// Same pattern again, applied to the performance-problem field.
        /// </summary>
        public AbstractReportingAction PerformanceProblemReportingAction
        {
            get => this.TelemetryConfiguration.PerformanceProblemReportingAction.ToAbstract();

            set => this._configurationManager.Update<TelemetryConfiguration>( c => c with { PerformanceProblemReportingAction = value.FromAbstract() } );
        }

        #endregion

        #region Toast notifications

        /// <summary>
        /// Returns true when enabled, false when disabled and null while snoozed. With no entry
        /// under the kind's name the result is true. Disabled wins over any snooze. If SnoozeUntil
        /// is one day ahead of UtcNow the result is null, and once that day passes it is true
        /// again.
        /// </summary>
        private bool? IsToastNotificationEnabled( ToastNotificationKind kind )
        {
            if ( !this.ToastNotificationsConfiguration.Notifications.TryGetValue( kind.Name, out var notification ) )
            {
                return true;
            }

            if ( notification.Disabled )
            {   
                return false;
            }

            if (notification.SnoozeUntil != null && notification.SnoozeUntil > this._dateTimeProvider.UtcNow)
            {
                return null;
            }

            return true;
        }

        /// <summary>
        /// Null is rejected because a snooze cannot be requested through this path. The whole entry
        /// is replaced, so setting true on a snoozed kind stores Disabled false with no
        /// SnoozeUntil, and the getter then returns true.
        /// </summary>
        private void SetToastNotificationEnabled( ToastNotificationKind kind, bool? enabled )
        {
            if ( !enabled.HasValue )
            {
                throw new ArgumentOutOfRangeException( nameof(enabled) );
            }
            
            this._configurationManager.Update<ToastNotificationsConfiguration>(
                c => c with
                {
                    Notifications = c.Notifications.SetItem(
                        kind.Name,
                        new ToastNotificationConfiguration() { Disabled = !enabled.Value, SnoozeUntil = null } )
                } );
        }

        /// <summary>
        /// Entries are looked up by the kind's Name, so this property and
        /// WarnAboutLicenseExpiration never share state.
        /// </summary>
        public bool? WarnAboutSubscriptionExpiration
        {
            get => this.IsToastNotificationEnabled( ToastNotificationKinds.SubscriptionExpiring );
            set => this.SetToastNotificationEnabled( ToastNotificationKinds.SubscriptionExpiring, value );
        }

        public bool? WarnAboutLicenseExpiration
        {
            get => this.IsToastNotificationEnabled( ToastNotificationKinds.LicenseExpiring );
            set => this.SetToastNotificationEnabled( ToastNotificationKinds.LicenseExpiring, value );
        }

        public string AffectedProductNames => "Metalama";

        #endregion

        public bool? WelcomePageOpened
        {
            get => this._welcomeService.WelcomePageDisplayed;
            // The welcome service takes a plain flag, so a null assignment throws instead of
            // clearing it.
            set => this._welcomeService.WelcomePageDisplayed = value ?? throw new ArgumentNullException();
        }

        /// <summary>
        /// There is nothing to reload, because every getter already queries the configuration
        /// manager directly.
        /// </summary>
        public void Refresh()
        {
        }

        /// <summary>
        /// Delegates to the telemetry configuration service, and this class holds no copy of the
        /// device id.
        /// </summary>
        public void ResetDeviceId() => this._telemetryConfigurationService.ResetDeviceId();

        /// <summary>
        /// Raised only from OnConfigurationChanged, always with a null property name.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
