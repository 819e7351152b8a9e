/*
 * Supplies per-project metrics objects that report metrics as unsupported. Each object holds only
 * the project name. Both line counts are get-only auto-properties that are never assigned, so they
 * are always null.
 */
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.Services.Metrics;

namespace PostSharp.VisualStudio.Metalama.Facade;

internal class MetalamaMetrics : IProjectMetricsFactory
{
    /// <summary>
    /// A new wrapper is created on every call; nothing is cached.
    /// </summary>
    public IProjectMetrics GetMetrics( IProjectTargetInfo projectTargetInfo ) => new ProjectMetrics( projectTargetInfo );

    private class ProjectMetrics : IProjectMetrics
    {
        private readonly IProjectTargetInfo _projectTargetInfo;

        public ProjectMetrics( IProjectTargetInfo projectTargetInfo )
        {
            this._projectTargetInfo = projectTargetInfo;
        }

        public bool MetricsSupported
            => false;

        public string ProjectName => this._projectTargetInfo.Name;

        public int? LinesOfCodeAvoided { get; }

        public int? TotalLinesOfCode { get; }
    }
}
