/*
 * Turns an IProjectMetrics into display strings: counts get group separators, ratios become whole
 * percentages, and every value except the project name shows "N/A" when the source reports metrics
 * as unsupported.
 */
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.Services.Metrics;

namespace PostSharp.VisualStudio.Package.View.Metrics;

[Immutable]
public class ProjectMetricsViewModel
{
    private readonly IProjectMetrics _metrics;

    private const string _notAvailable = "N/A";

    public ProjectMetricsViewModel(IProjectMetrics metrics)
    {
        _metrics = metrics;
    }

    public string ProjectName => _metrics.ProjectName;

    /// <summary>
    /// While metrics are supported, a missing count yields null rather than "N/A".
    /// </summary>
    public string? LinesOfCodeAvoided => _metrics.MetricsSupported ? _metrics.LinesOfCodeAvoided?.ToString("N0") : _notAvailable;

    public string? TotalLinesOfCode => _metrics.MetricsSupported ? _metrics.TotalLinesOfCode?.ToString("N0") : _notAvailable;

    /// <summary>
    /// Avoided lines divided by total lines, or null when either count is zero or missing; for
    /// example, 250 avoided over 1000 total gives 0.25, shown as 25%.
    /// </summary>
    public string? LinesOfCodeAvoidedRatio =>
        _metrics.MetricsSupported
            ? _metrics is { TotalLinesOfCode: not (0 or null), LinesOfCodeAvoided: not (0 or null) }
                ? ((double)_metrics.LinesOfCodeAvoided!.Value / _metrics.TotalLinesOfCode!.Value)
                .ToString("P0")
                : null
            : _notAvailable;

    /// <summary>
    /// Avoided lines as a share of total plus avoided; for example, 250 / (1000 + 250) = 0.2, shown
    /// as 20%.
    /// </summary>
    public string? LinesOfCodeSavedRatio =>
        _metrics.MetricsSupported
            ? _metrics is { TotalLinesOfCode: not (0 or null), LinesOfCodeAvoided: not (0 or null) } 
                ? ((double)_metrics.LinesOfCodeAvoided!.Value / (_metrics.TotalLinesOfCode!.Value + _metrics.LinesOfCodeAvoided!.Value))
                .ToString("P0")
                : null
            : _notAvailable;
}
