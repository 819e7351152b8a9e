/*
 * A fixed IProjectMetrics that holds two given counts under the name "Total" and always reports
 * metrics as supported. ProjectMetricsViewModel therefore never shows "N/A" for it, and returns
 * null for its ratios only when a count is zero.
 */
using PostSharp.VisualStudio.Abstractions.Services.Metrics;

namespace PostSharp.VisualStudio.Package.View.Metrics
{
    public class SolutionMetrics : IProjectMetrics
    {
        private readonly int _linesOfCodeAvoided;
        private readonly int _totalLinesOfCode;

        public SolutionMetrics(int totalLinesOfCode, int linesOfCodeAvoided)
        {
            _totalLinesOfCode = totalLinesOfCode;
            _linesOfCodeAvoided = linesOfCodeAvoided;
        }
        public bool MetricsSupported => true;

        public int? LinesOfCodeAvoided => _linesOfCodeAvoided;

        public string ProjectName => "Total";

        public int? TotalLinesOfCode => _totalLinesOfCode;
    }
}
