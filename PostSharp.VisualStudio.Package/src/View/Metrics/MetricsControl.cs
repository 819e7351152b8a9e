/*
 * A WPF control that lists code metrics per project plus a solution total in a data grid, and
 * shows a panel of hyperlinks when there is room for it. The constructor hides the control,
 * watches the column widths, reports usage and starts InitializeAsync without awaiting it.
 * InitializeAsync resolves the workspace and licensing services, subscribes to solution and
 * license changes, binds the control to itself, makes it visible and runs the first UpdateData.
 * Each later solution or license change rebuilds the grid rows from scratch. Mouse, size and
 * column-width events all re-evaluate whether the hyperlink panel fits beside the grid.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.Services;
using PostSharp.VisualStudio.Abstractions.Services.Metrics;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PostSharpSettings = PostSharp.Settings;
namespace PostSharp.VisualStudio.Package.View.Metrics;

[ThreadAffine]
public partial class MetricsControl : UserControl
{
    #region Dependency injection

    [Import]
    private AsyncRef<PostSharp.VisualStudio.Abstractions.Model.ProjectSystem.IWorkspaceInfo> WorkspaceInfo { get; set; }

    [Import]
    private AsyncRef<PostSharp.VisualStudio.Abstractions.Services.ILicensingService> LicensingService { get; set; }
        
    #endregion
    /// <summary>
    /// Latest solution totals, kept so the ROI hyperlink can send them.
    /// </summary>
    private SolutionMetrics _solutionMetrics;
    private const bool _hyperlinksDisabled = true;


    /// <summary>
    /// The items are marked as references, not as children owned by this control.
    /// </summary>
    [Child(ItemsRelationship = RelationshipKind.Reference)]
    private AdvisableCollection<ProjectMetricsViewModel> _projectsViewModels;
    public MetricsConfigurationViewModel Configuration { get; private set; }

    private async Task InitializeAsync()
    {
        var workspaceInfo = await this.WorkspaceInfo.GetValueAsync();

        // The cast throws InvalidCastException if the workspace object does not also implement
        // IWorkspaceStatusService.
        var workspaceStatus = (IWorkspaceStatusService) workspaceInfo;
        workspaceStatus.SolutionUpdated += OnSolutionUpdated;

        this.Configuration = await MetricsConfigurationViewModel.CreateAsync(PostSharpSettings.ApplicationClosingCancellation.Token);

        // This runs after Configuration is created, so bindings to it see a value when they first
        // resolve.
        this.DataContext = this;

        this.Visibility = Visibility.Visible;

        var licensingService = await this.LicensingService.GetValueAsync();
        licensingService.PropertyChanged += this.OnLicenseChanged;

        this.UpdateData();
    }

    private void OnLicenseChanged(object sender, PropertyChangedEventArgs e)
    {
        this.UpdateData();
    }

    /// <summary>
    /// Dispatched marshals the call to the UI thread, so license and solution events raised on
    /// other threads can reach the grid.
    /// </summary>
    [Dispatched]
    private void UpdateData()
    {
        // The license check comes first: without a license, the grid is hidden and the error text
        // is shown, and the rows are left untouched.
        if (!LicensingService.Value.IsLicensed)
        {
            this.dataGrid.Visibility = Visibility.Collapsed;
            this.errorTextBlock.Visibility = Visibility.Visible;
            this.errorTextBlock.Text = "The feature requires a PostSharp or Metalama license.";

            return;
        }

        this.dataGrid.Visibility = Visibility.Visible;
        this.errorTextBlock.Visibility = Visibility.Collapsed;

        var solutionInfo = WorkspaceInfo.Value.Solution;

        if (solutionInfo == null)
        {
            this.dataGrid.ItemsSource = null;
            return;
        }

        // Get all projects with their metrics.
        var allProjectsMetrics = solutionInfo.Projects
            .SelectMany(x=>x.Targets)
            .Select(p => p.AspectFramework.Metrics.GetMetrics(p))
            .Where(p => p.TotalLinesOfCode != null || p.LinesOfCodeAvoided != null || !p.MetricsSupported)
            .ToList();

        // Rows are sorted by name before the totals row is appended, so the totals row stays last.
        var projectsViewModels = allProjectsMetrics
            .Select(m => new ProjectMetricsViewModel(m))
            .OrderBy( p => p.ProjectName)
            .ToAdvisableCollection();

        // Projects kept only because metrics are unsupported are still shown as rows but are left
        // out of the totals, and null counts add as 0. For example, 1000/200 and 500/null give
        // totals of 1500 and 200.
        var supportedProjectsMetrics = allProjectsMetrics.Where( p=> p.MetricsSupported ).ToList();   

        if (supportedProjectsMetrics.Count > 0)
        {
            _solutionMetrics = new SolutionMetrics(supportedProjectsMetrics.Sum(m => m.TotalLinesOfCode.GetValueOrDefault( 0 ) ), supportedProjectsMetrics.Sum(m => m.LinesOfCodeAvoided.GetValueOrDefault( 0) ));
            projectsViewModels.Add(new ProjectMetricsViewModel(_solutionMetrics));
        }
        else
        {
            // No totals row is added here, but zeros are still stored for the ROI hyperlink.
            _solutionMetrics = new SolutionMetrics(0,0);
        }

        // Each update replaces the collection rather than editing the previous one.
        this._projectsViewModels = projectsViewModels;
        this.dataGrid.ItemsSource = projectsViewModels;
    }

    [Dispatched]
    private void OnSolutionUpdated(object sender, EventArgs e) => UpdateData();

    public MetricsControl()
    {
        this.InitializeComponent();
        // The control stays hidden until InitializeAsync finishes wiring it.
        this.Visibility = Visibility.Collapsed;

        // Attach event handler to all columns of the data grid that we need to compute ActualWith
        var widthDesc = DependencyPropertyDescriptor.FromProperty(DataGridColumn.ActualWidthProperty, typeof(DataGridColumn));
        foreach (var column in this.dataGrid.Columns)
        {
            // A resize of any column re-evaluates whether the hyperlink panel fits.
            widthDesc.AddValueChanged(column, this.OnColumnWidthPropertyChanged);
        }

        PostSharpSettings.Abstractions.SettingsServices.Instance.MetricsUtilities.ReportFeatureUsage($"MetricsWpfControl");

        // Start initialization asynchronously.
        // We don't ConfigureAwait(false) here because we need UI thread afterwards.
        _ = this.InitializeAsync();
    }

    /// <summary>
    /// The panel shows only while the mouse is over the control, a solution with projects is open,
    /// and the column widths plus the panel width are less than the control width. For example,
    /// columns of 300 and a panel of 150 fit in 500 but not in 440.
    /// </summary>
    private async void ComputeHyperlinksVisibility()
    {
        var workspaceInfo = await this.WorkspaceInfo.GetValueAsync();
        if (!this.IsMouseOver || workspaceInfo.Solution == null || !workspaceInfo.Solution.Projects.Any())
        {
            this.hyperlinksPanel.Visibility = Visibility.Collapsed;
        }
        else
        {
            var dataGridMinimumWidth = this.dataGrid.Columns.Sum(c => c.ActualWidth);
            this.hyperlinksPanel.Visibility = ((dataGridMinimumWidth + hyperlinksPanel.ActualWidth) < this.ActualWidth ? Visibility.Visible : Visibility.Collapsed);
        }
    }

    private void OnUserControlMouseEntered(object sender, MouseEventArgs e)
    {
        ComputeHyperlinksVisibility();
    }

    private void OnUserControlMouseLeaved(object sender, MouseEventArgs e)
    {
        ComputeHyperlinksVisibility();
    }

    private void OnUserControlSizeChanged(object sender, SizeChangedEventArgs e)
    {
        ComputeHyperlinksVisibility();
    }

    private void OnColumnWidthPropertyChanged(object sender, EventArgs e)
    {
        this.ComputeHyperlinksVisibility();
    }

    private void OnHowHyperlinkClicked(object sender, RoutedEventArgs e)
    {
        PostSharpSettings.Utilities.WebBrowser.OpenUrl(Links.MetricsHow, "Metrics");
    }

    private void OnRoiHyperlinkClicked(object sender, RoutedEventArgs e)
    {
        // _solutionMetrics is assigned only once UpdateData gets past the license and solution
        // checks.
        PostSharpSettings.Utilities.WebBrowser.OpenUrl(Links.MetricsRoi, "Metrics", $"total={_solutionMetrics!.TotalLinesOfCode}&avoided={_solutionMetrics.LinesOfCodeAvoided}&version=2026.0.2.0");
    }

    private void OnCopyToClipboardClicked(object sender, RoutedEventArgs e)
    {
        // This handler only reports usage.
        PostSharpSettings.Abstractions.SettingsServices.Instance.MetricsUtilities.ReportFeatureUsage($"MetricsWpfControl.CopyToClipboard");
    }
}
