using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Package.Services.Configuration;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.Options;

namespace PostSharp.VisualStudio.Package.View.Metrics;

/// <summary>
/// View-model for the metrics configuration page.
/// </summary>
[NotifyPropertyChanged]
[ThreadAffine]
public class MetricsConfigurationViewModel : AsyncInitializedObject
{
    private bool _showAvoidedRatio;
    private bool _showSavedRatio;

    /// <summary>
    /// Private getter/setter for the read-only metrics configuration.
    /// </summary>
    [ImportBase<IMetricsOptions>( true )]
    private IMetricsOptions? ReadOnlyMetricsOptions { get; set; }

    /// <summary>
    /// Awaiting WhenInitializedAsync before returning means callers never see the fields before
    /// InitializeAsync has copied the stored values into them.
    /// </summary>
    public static async ValueTask<MetricsConfigurationViewModel> CreateAsync( CancellationToken cancellationToken )
    {
        var instance = new MetricsConfigurationViewModel();
        await instance.WhenInitializedAsync( cancellationToken );
        return instance;
    }

    /// <summary>
    /// Populates the view-model with data imported from the underlying configuration file.
    /// </summary>
    protected override Task InitializeAsync( CancellationToken cancellationToken )
    {
        // Do not keep editable version to avoid conflicts in case of concurrent modifications of configuration
        // i.e. View (metrics configuration page settings) <-> Editor (settings dialog).
        // We are going to save the settings by explicitly getting an editable version in the setter, when saving.
        var metricsOptions = (IMetricsOptions)this.ReadOnlyMetricsOptions!.GetEditable();

        // Only plain values are copied; the editable copy goes out of scope here, so later saves
        // always start from a fresh copy of the stored options.
        this._showAvoidedRatio = metricsOptions.ShowAvoidedRatio;
        this._showSavedRatio = metricsOptions.ShowSavedRatio;

        return Task.CompletedTask;
    }

    public bool ShowAvoidedRatio
    {
        get => this._showAvoidedRatio;
        set
        {
            // The field is set before saving, so the getter returns the new value even if Save
            // throws.
            this._showAvoidedRatio = value;

            // Do not keep a reference on the editable configuration.
            var writableMetricsConfiguration = (IMetricsOptions)this.ReadOnlyMetricsOptions!.GetEditable();
            // Each change is written through a fresh editable copy and saved at once, leaving no
            // pending edits held by this page.
            writableMetricsConfiguration.ShowAvoidedRatio = value;
            writableMetricsConfiguration.Save();
        }
    }

    public bool ShowSavedRatio
    {
        get => this._showSavedRatio;
        set
        {
            this._showSavedRatio = value;

            // Same pattern as ShowAvoidedRatio: fetch a fresh editable copy, change one value,
            // save immediately.
            var writableMetricsConfiguration = (IMetricsOptions)this.ReadOnlyMetricsOptions!.GetEditable();
            writableMetricsConfiguration.ShowSavedRatio = value;
            writableMetricsConfiguration.Save();
        }
    }
}
