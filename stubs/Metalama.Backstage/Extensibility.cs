// Small working replacement, written from its callers, of the second framework's backstage service
// factory (Metalama.Backstage.Extensibility): one process-wide service provider, set up once.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Metalama.Backstage.Application;
using Metalama.Backstage.Configuration;
using Metalama.Backstage.Diagnostics;
using Metalama.Backstage.Infrastructure;
using Metalama.Backstage.Licensing.Registration;
using Metalama.Backstage.Telemetry;
using Metalama.Backstage.Welcome;

namespace Metalama.Backstage.Extensibility
{
    public interface IBackstageService
    {
    }

    /// <summary>Services by type, added once at start-up.</summary>
    public sealed class BackstageServiceCollectionBuilder : IServiceProvider
    {
        private readonly Dictionary<Type, object> _services = new();

        public BackstageServiceCollectionBuilder Add<T>( T service ) where T : class
        {
            this._services[typeof(T)] = service;
            return this;
        }

        public object? GetService( Type serviceType ) => this._services.TryGetValue( serviceType, out var service ) ? service : null;
    }

    public static class ServiceProviderExtensions
    {
        public static T? GetBackstageService<T>( this IServiceProvider serviceProvider ) where T : class => (T?) serviceProvider.GetService( typeof(T) );

        public static T GetRequiredBackstageService<T>( this IServiceProvider serviceProvider ) where T : class
            => serviceProvider.GetBackstageService<T>() ?? throw new InvalidOperationException( $"The backstage service {typeof(T).Name} is not registered." );
    }

    /// <summary>The process-wide backstage services.</summary>
    public static class BackstageServiceFactory
    {
        private static readonly object _sync = new();
        private static IServiceProvider? _serviceProvider;

        public static bool IsInitialized => _serviceProvider != null;

        public static IServiceProvider ServiceProvider
            => _serviceProvider ?? throw new InvalidOperationException( "The backstage services have not been initialized." );

        /// <summary>Sets up the services once; returns false when they were already set up.</summary>
        public static bool Initialize( BackstageInitializationOptions options, string caller )
        {
            lock ( _sync )
            {
                if ( _serviceProvider != null )
                {
                    return false;
                }

                _serviceProvider = options.CreateServices();
                return true;
            }
        }
    }

    /// <summary>What the backstage sets up for an application.</summary>
    public class BackstageInitializationOptions
    {
        public BackstageInitializationOptions( IApplicationInfo applicationInfo ) => this.ApplicationInfo = applicationInfo;

        public IApplicationInfo ApplicationInfo { get; }

        /// <summary>The folder of the configuration files; the user's application data by default.</summary>
        public string? ConfigurationDirectory { get; set; }

        public bool AddLicensing { get; set; }

        public bool AddSupportServices { get; set; }

        public bool AddUserInterface { get; set; }

        /// <summary>Whether this process looks for toast notifications to show; none are shown here.</summary>
        public bool DetectToastNotifications { get; set; } = true;

        public Action<BackstageServiceCollectionBuilder>? AddToolsExtractor { get; set; }

        internal BackstageServiceCollectionBuilder CreateServices()
        {
            var directory = this.ConfigurationDirectory
                            ?? Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ), ".metalama" );

            var builder = new BackstageServiceCollectionBuilder();
            var dateTimeProvider = new CurrentDateTimeProvider();
            var configurationManager = new ConfigurationManager( directory );
            var loggerFactory = new LoggerFactory( line => Trace.WriteLine( line ), false );

            builder.Add<IApplicationInfo>( this.ApplicationInfo )
                .Add<ILoggerFactory>( loggerFactory )
                .Add<IDateTimeProvider>( dateTimeProvider )
                .Add<IConfigurationManager>( configurationManager );

            if ( this.AddSupportServices )
            {
                builder.Add<ITelemetryConfigurationService>( new TelemetryConfigurationService( configurationManager ) )
                    .Add<IUsageReporter>( new UsageReporter( configurationManager, loggerFactory ) )
                    .Add<IExceptionReporter>( new ExceptionReporter( configurationManager, loggerFactory ) );
            }

            if ( this.AddUserInterface )
            {
                builder.Add( new WelcomeService( configurationManager ) )
                    .Add<UserInterface.IToastNotificationStatusService>( new UserInterface.ToastNotificationStatusService() );
            }

            if ( this.AddLicensing )
            {
                builder.Add<ILicenseRegistrationService>( new LicenseRegistrationService() )
                    .Add<Licensing.Consumption.ILicenseConsumptionService>( new Licensing.Consumption.LicenseConsumptionService() );
            }

            this.AddToolsExtractor?.Invoke( builder );

            return builder;
        }
    }
}

namespace Metalama.Backstage.Tools
{
    using Metalama.Backstage.Extensibility;

    /// <summary>Tools that the backstage extracts for the application: none here.</summary>
    public static class BackstageToolsExtensions
    {
        public static BackstageServiceCollectionBuilder AddTools( this BackstageServiceCollectionBuilder builder ) => builder;
    }
}

namespace Metalama.Backstage.Infrastructure
{
    using System;

    public interface IDateTimeProvider
    {
        DateTime UtcNow { get; }
    }

    internal sealed class CurrentDateTimeProvider : IDateTimeProvider
    {
        public DateTime UtcNow => DateTime.UtcNow;
    }
}
