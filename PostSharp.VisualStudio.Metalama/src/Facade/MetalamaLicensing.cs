/*
 * Exposes Metalama license state to the IDE. Initialization subscribes to license-consumption
 * changes and checks whether a user-level license meets the free requirement. Each change repeats
 * that check and raises property-change notifications for all three license properties. A project
 * counts as licensed if the user license applies. Otherwise its MetalamaLicense MSBuild property
 * is checked through a dedicated consumer.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Metalama.Backstage.Extensibility;
using Metalama.Backstage.Licensing;
using Metalama.Backstage.Licensing.Consumption;
using Metalama.Backstage.Licensing.Consumption.Sources;
using Metalama.Backstage.Licensing.Registration;
using Microsoft.CodeAnalysis;
using PostSharp.Patterns.Model;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Services.AspectFramework;

namespace PostSharp.VisualStudio.Metalama.Facade;

[OwnExport]
internal sealed class MetalamaLicensing : AsyncInitializedObject, IAspectFrameworkLicensing

{
    /// <summary>
    /// These are the shared base options, with a 30-day subscription grace period. The per-project
    /// options in IsProjectLicensedAsync are built from them with a with-expression, so both checks
    /// use the same grace period.
    /// </summary>
    private static readonly LicenseConsumptionOptions _licenseConsumptionOptions = LicenseConsumptionOptions.Default with
    {
        SubscriptionGracePeriod = TimeSpan.FromDays( 30 )
    };

    private readonly ILicenseConsumptionService _licenseConsumptionService;
    private readonly ILicenseRegistrationService _licenseRegistrationService;
    private readonly LicenseRequirement _licenseRequirement;

    public MetalamaLicensing()
    {
        this._licenseConsumptionService = BackstageServiceFactory.ServiceProvider.GetRequiredBackstageService<ILicenseConsumptionService>();
        this._licenseRegistrationService = BackstageServiceFactory.ServiceProvider.GetRequiredBackstageService<ILicenseRegistrationService>();
        this._licenseRequirement = LicenseRequirement.Free;
    }

    /// <summary>
    /// It is worked out from the registered licenses on every read and is not cached.
    /// OnLicenseChanged still raises a notification for it so that bindings read it again.
    /// </summary>
    [SafeForDependencyAnalysis]
    public bool IsEvaluationOpen
        => _licenseRegistrationService.RegisteredLicenses.Any( l => l.LicenseType == LicenseType.Evaluation );

    public bool HasUserLicense { get; private set; }

    public bool IsSubscriptionGracePeriod { get; private set; }

    protected override Task InitializeAsync( CancellationToken cancellationToken )
    {
        // The subscription comes before the first computation, so a change that arrives while it
        // runs still triggers another computation.
        this._licenseConsumptionService.Changed += this.OnLicenseChanged;

        this.ComputeUserLicense();

        return Task.CompletedTask;
    }

    private void OnLicenseChanged()
    {
        this.ComputeUserLicense();
        this.OnPropertyChanged( nameof(this.IsEvaluationOpen) );
        this.OnPropertyChanged( nameof(this.HasUserLicense) );
        this.OnPropertyChanged( nameof(this.IsSubscriptionGracePeriod) );
    }

    /// <summary>
    /// A new consumer is created on each call, so the result reflects the current license sources.
    /// Setting HasUserLicense here raises no notification; OnLicenseChanged raises it.
    /// </summary>
    private void ComputeUserLicense()
    {
        var consumer = this._licenseConsumptionService.CreateConsumer( _licenseConsumptionOptions );
        this.HasUserLicense = consumer.TryConsume( this._licenseRequirement );
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged( [CallerMemberName] string? propertyName = null )
    {
        this.PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( propertyName ) );
    }

    public async ValueTask<bool> IsProjectLicensedAsync(
        Project project,
        Func<string, ValueTask<string?>> msBuildPropertyReader )
    {
        // A user license ends the check at once, so the MSBuild property is read only when no user
        // license applies.
        if ( this.HasUserLicense )
        {
            return true;
        }

        var projectLicense = await msBuildPropertyReader( "MetalamaLicense" );

        // A missing, empty or whitespace-only property means the project has no key of its own, so
        // it is reported as unlicensed.
        if ( string.IsNullOrWhiteSpace( projectLicense ) )
        {
            return false;
        }

        // Only this project's name and key are added to the shared options; the grace period
        // carries over unchanged.
        var options = _licenseConsumptionOptions with
        {
            ProjectName = project.Name,
            ProjectLicenseKey = projectLicense,
            IgnoredLicenseSources = (LicenseSourceKind) 15
        };

        var consumer = this._licenseConsumptionService.CreateConsumer( options );

        return consumer.TryConsume( this._licenseRequirement, suppressConsumption: true );
    }
}
