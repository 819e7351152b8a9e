/*
 * Groups the settings services of the extension: five are stored as the container gives them,
 * while the licence manager is built here from this object and the licence managers of every
 * product.
 */
using System.Collections.Generic;
using PostSharp.Settings.Abstractions;

namespace PostSharp.VisualStudio.Backstage;

/// <summary>
/// The settings services of the extension: the user settings and licences of both products together.
/// </summary>
internal class VsxSettingsServices : ISettingsServices
{
    public VsxSettingsServices(
        IUserSettings userSettings,
        IMetricsUtilities metricsUtilities,
        IExceptionPackager exceptionPackager,
        IWebLinks webLinks,
        IApplicationInfo applicationInfo,
        IEnumerable<ILicenseManager> licenseManagers )
    {
        this.UserSettings = userSettings;
        this.MetricsUtilities = metricsUtilities;
        this.ExceptionPackager = exceptionPackager;
        this.WebLinks = webLinks;
        this.ApplicationInfo = applicationInfo;
        // Passing this from a constructor hands out a partly built object; keeping this line last
        // means the other five properties are already set when VsxLicenseManager receives it.
        this.LicenseManager = new VsxLicenseManager( this, licenseManagers );
    }

    public IApplicationInfo ApplicationInfo { get; }

    public IUserSettings UserSettings { get; }

    public IMetricsUtilities MetricsUtilities { get; }

    public IExceptionPackager ExceptionPackager { get; }

    public IWebLinks WebLinks { get; }

    public ILicenseManager LicenseManager { get; }
}
