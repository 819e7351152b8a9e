/*
 * Supplies Metalama's implementations of the settings services. The constructor builds user
 * settings, metrics and the licence manager from the given service provider, plus an exception
 * packager, while the application info describes Metalama using the version of this assembly. The
 * licence manager is built last and receives this object, so the other three properties are
 * already set when it gets it.
 */
using System;
using PostSharp.Settings.Abstractions;
using PostSharp.Settings.Metalama.ExceptionHandling;
using PostSharp.Settings.Metalama.Licensing;
using PostSharp.Settings.Metalama.Telemetry;
using PostSharp.Settings.Metalama.UserSettings;

namespace PostSharp.Settings.Metalama
{
    /// <summary>
    /// The settings services of Metalama, on top of the backstage services.
    /// </summary>
    public class MetalamaSettingsServices : ISettingsServices
    {
        public MetalamaSettingsServices( IServiceProvider serviceProvider )
        {
            this.UserSettings = new MetalamaUserSettings( serviceProvider );
            this.MetricsUtilities = new MetalamaMetricsUtilities( serviceProvider );
            this.ExceptionPackager = new MetalamaExceptionPackager();
            this.LicenseManager = new MetalamaLicenseManager( this, serviceProvider );
        }

        public IApplicationInfo ApplicationInfo { get; } = new MetalamaApplicationInfo();

        public IUserSettings UserSettings { get; }

        public IMetricsUtilities MetricsUtilities { get; }

        public IExceptionPackager ExceptionPackager { get; }

        /// <summary>
        /// Every read of WebLinks throws NotSupportedException, so code working with
        /// ISettingsServices must not read it for this product.
        /// </summary>
        public IWebLinks WebLinks => throw new NotSupportedException( "Metalama has no web links of its own in the settings." );

        public ILicenseManager LicenseManager { get; }

        private sealed class MetalamaApplicationInfo : IApplicationInfo
        {
            public string Version => typeof(MetalamaSettingsServices).Assembly.GetName().Version!.ToString();

            public string ProductName => "Metalama";

            public ProductCode ProductCode => ProductCode.Metalama;
        }
    }

    /// <summary>
    /// Names and images of Metalama in the settings UI.
    /// </summary>
    public sealed class MetalamaBranding : BrandingResources
    {
        /// <summary>
        /// The private constructor makes this shared instance the only one.
        /// </summary>
        public static readonly MetalamaBranding Instance = new();

        private MetalamaBranding() { }

        public override string ProductName => "Metalama";
    }
}
