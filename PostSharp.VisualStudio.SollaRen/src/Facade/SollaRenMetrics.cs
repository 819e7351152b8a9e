/*
 * Creates metrics for a project target, building a new ProjectMetrics object on each call.
 */
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.Services.Metrics;
using PostSharp.VisualStudio.SollaRen.Services.Metrics;

namespace PostSharp.VisualStudio.SollaRen.Facade
{
    internal sealed class SollaRenMetrics : IProjectMetricsFactory
    {
        /// <summary>
        /// No caching is done here, so repeated calls for the same project return distinct objects.
        /// </summary>
        public IProjectMetrics GetMetrics( IProjectTargetInfo projectTargetInfo )
        {
            return new ProjectMetrics(projectTargetInfo);
        }
    }
}
