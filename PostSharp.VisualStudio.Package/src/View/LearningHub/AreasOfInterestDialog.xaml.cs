/*
 * Shows a learning-hub preferences dialog that stays disabled until it loads asynchronously.
 * Loading waits for the licensing service, then resolves the options and takes their editable
 * form. It wraps that form in an areas-of-interest view model and binds the dialog to itself. OK
 * saves the edited options and closes with a true result.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Options;
using PostSharp.VisualStudio.Abstractions.Services;
using PostSharp.VisualStudio.Package.Services.Configuration;

namespace PostSharp.VisualStudio.Package.View.LearningHub;

[ThreadAffine]
public partial class AreasOfInterestDialog
{
    [Reference] private ILearningHubOptions _options;

    public AreasOfInterestDialog()
    {
        this.InitializeComponent();
        // Controls stay unusable until InitializeAsync assigns _options, which both the
        // OpenOnStartup binding and the OK handler dereference.
        this.IsEnabled = false;
        // Not awaited, so the constructor returns while loading continues.
        this.InitializeAsync();
    }

    [Import] private AsyncRef<ILearningHubOptions> ReadOnlyOptions {
        get;
        set;
    }

    [Import] public AsyncRef<ILicensingService> LicensingService {
        get;
        private set;
    }

    private async Task InitializeAsync()
    {
        // Closing the application cancels this wait and the options lookup below.
        await this.LicensingService.WhenAvailableAsync(ApplicationClosingCancellation.Token);
        var readOnlyOptions = await this.ReadOnlyOptions.GetValueAsync(ApplicationClosingCancellation.Token);
        this._options = (ILearningHubOptions) readOnlyOptions.GetEditable();
        this.AreasOfInterest = new AreasOfInterestViewModel(this._options);
        // Assigned after AreasOfInterest exists, so bindings resolve against a populated view
        // model.
        this.DataContext = this;

        this.IsEnabled = true;
    }

    public bool OpenOnStartup {
        get => this._options.OpenOnStartup;
        set => this._options.OpenOnStartup = value;
    }

    [Reference] public AreasOfInterestViewModel AreasOfInterest { get; private set; }

    private void OnOkButtonClicked(object sender, RoutedEventArgs e)
    {
        // Edits are persisted only here, before the dialog reports success.
        this._options.Save();

        this.DialogResult = true;
        this.Close();
    }
}
