/*
 * Checks the extension's start-up of the shared settings and licensing services. After start-up,
 * the settings must join the PostSharp and Metalama products, and no licence or evaluation may be
 * available. A user setting must be changed in both products, only product exceptions may be
 * reported, and cancellations must not be shown. The serialization binder must resolve types by
 * exact name. All tests read the same SettingsServices.Instance, which a repeated Initialize
 * leaves in place, so a setting changed in one test is still set in later ones.
 */
using System;
using System.Linq;
using PostSharp.Settings;
using PostSharp.Settings.Abstractions;
using PostSharp.Settings.ErrorHandling;
using PostSharp.VisualStudio.Backstage;
using Xunit;

namespace PostSharp.VisualStudio.Tests.Backstage;

public class BackstageTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so Initialize runs before every test; later calls
    /// keep the first instance.
    /// </summary>
    public BackstageTests() => VsxBackstageInitializer.Initialize( nameof(BackstageTests) );

    [Fact]
    public void StartUpJoinsTheSettingsOfBothProducts()
    {
        var settings = SettingsServices.Instance;

        Assert.Equal( ProductCode.VisualStudioExtension, settings.ApplicationInfo.ProductCode );
        Assert.Equal( "Metalama VSX", settings.ApplicationInfo.ProductName );
        // The order is checked as well: PostSharp's registration manager comes first, then
        // Metalama's.
        Assert.Equal(
            new[] { ProductFamily.PostSharp, ProductFamily.Metalama },
            settings.LicenseManager.RegistrationManagers.Select( m => m.ProductFamily ).ToArray() );
        // Each manager's parent belongs to its own product, while the application itself is the
        // extension.
        Assert.Equal(
            new[] { ProductCode.PostSharp, ProductCode.Metalama },
            settings.LicenseManager.RegistrationManagers.Select( m => m.ParentManager.Settings.ApplicationInfo.ProductCode ).ToArray() );
        Assert.Equal( "PostSharp and Metalama", settings.UserSettings.AffectedProductNames );
        Assert.NotNull( TraceUtility.Sink );

        // A second start-up is a no-op.
        VsxBackstageInitializer.Initialize( "again" );
        Assert.Same( settings, SettingsServices.Instance );
    }

    [Fact]
    public void NoLicenceIsFoundAndEveryRegistrationIsRefused()
    {
        var licenseManager = SettingsServices.Instance.LicenseManager;

        Assert.Empty( licenseManager.UserLicenses );

        foreach ( var manager in licenseManager.RegistrationManagers )
        {
            // Even a key string is refused, and the out licence stays null rather than holding a
            // partial result.
            Assert.False( manager.TryParse( "any-key", out var license ) );
            Assert.Null( license );
            Assert.False( manager.TryOpenEvaluationMode( out _ ) );
            Assert.Equal( AbstractEvaluationPeriodStatus.Unavailable, manager.GetEvaluationPeriodStatus() );
        }

        var metalama = licenseManager.RegistrationManagers.Single( m => m.ProductFamily == ProductFamily.Metalama );
        // A free licence is refused with some error, whose text is not pinned here.
        Assert.False( metalama.TryRegisterLicense( metalama.CreateFreeLicensePrototype(), out var error, out _ ) );
        Assert.NotNull( error );
        // An evaluation licence fails with this exact message, in line with TryOpenEvaluationMode
        // failing above.
        Assert.False( metalama.TryRegisterLicense( metalama.CreateEvaluationLicensePrototype(), out error, out _ ) );
        Assert.Equal( "Could not open the evaluation mode.", error );
    }

    [Fact]
    public void AUserSettingIsChangedInBothProducts()
    {
        var userSettings = SettingsServices.Instance.UserSettings;
        var changes = 0;
        userSettings.PropertyChanged += ( _, _ ) => changes++;

        userSettings.UsageReportingAction = AbstractReportingAction.Report;
        Assert.Equal( AbstractReportingAction.Report, userSettings.UsageReportingAction );
        // The count is a lower bound, so extra notifications from either product do not fail the
        // test.
        Assert.True( changes >= 2 ); // Both products tell of the change.

        // Cycling through the other values checks that each one is stored, not only the first
        // change.
        userSettings.UsageReportingAction = AbstractReportingAction.Hide;
        Assert.Equal( AbstractReportingAction.Hide, userSettings.UsageReportingAction );
        userSettings.UsageReportingAction = AbstractReportingAction.Prompt;
        Assert.Equal( AbstractReportingAction.Prompt, userSettings.UsageReportingAction );

        userSettings.WarnAboutLicenseExpiration = false;
        Assert.False( userSettings.WarnAboutLicenseExpiration );
        userSettings.WarnAboutLicenseExpiration = true;
        Assert.True( userSettings.WarnAboutLicenseExpiration );
    }

    [Fact]
    public void OnlyExceptionsThroughTheProductAreReportedAndCancellationIsNotShown()
    {
        // A frame in the product's namespace is reportable, a framework frame is not, and null
        // gives false instead of throwing.
        Assert.True( UnhandledExceptionHandler.IsStackTraceReportable( "   at PostSharp.VisualStudio.X.M()" ) );
        Assert.False( UnhandledExceptionHandler.IsStackTraceReportable( "   at System.Threading.Tasks.Task.Wait()" ) );
        Assert.False( UnhandledExceptionHandler.IsStackTraceReportable( null! ) );

        Exception? shown = null;
        EventHandler<UserViewableExceptionEventArgs> handler = ( _, e ) => shown = e.Exception;
        ExceptionHandler.ShowUserViewableException += handler;

        try
        {
            // A cancellation wrapped in an AggregateException is unwrapped and kept from the user,
            // so the handler never runs.
            ExceptionHandler.OnException( new AggregateException( new OperationCanceledException() ) );
            Assert.Null( shown );

            var failure = new InvalidOperationException();
            ExceptionHandler.OnException( failure );
            Assert.Same( failure, shown );
        }
        finally
        {
            // The event is static, so unsubscribing in finally keeps the handler from catching
            // exceptions in other tests.
            ExceptionHandler.ShowUserViewableException -= handler;
        }
    }

    [Fact]
    public void TheSerializationBinderFindsTypesInLoadedAssembliesByExactName()
    {
        var binder = new VisualStudioSerializationBinder();
        var assemblyName = typeof(VsxBackstageInitializer).Assembly.FullName;

        Assert.Same( typeof(VsxBackstageInitializer), binder.BindToType( typeof(VsxBackstageInitializer).FullName!, assemblyName ) );
        // An unknown type in a loaded assembly throws rather than returning null.
        Assert.Throws<InvalidOperationException>( () => binder.BindToType( "PostSharp.VisualStudio.Backstage.Missing", assemblyName ) );
        // An assembly that cannot be found surfaces as FileNotFoundException, a different failure
        // from a missing type.
        Assert.Throws<System.IO.FileNotFoundException>( () => binder.BindToType( "X", "Missing.Assembly, Version=1.0.0.0" ) );
    }
}
