/*
 * Gathers Visual Studio usage telemetry for Metalama's usage reporter: a set of used feature
 * names, an exception counter, and the Visual Studio version and edition strings, all attached as
 * metrics to one usage session. The feature set and counter are created once and re-added to each
 * new session. Version and edition are cached so they can be re-added after a flush. Until
 * FlushFeatureUsage(true) runs, no session exists and metric values only accumulate.
 */
using System;
using System.Runtime.CompilerServices;
using Metalama.Backstage.Extensibility;
using Metalama.Backstage.Telemetry;
using Metalama.Backstage.Telemetry.Metrics;
using PostSharp.Aspects;
using PostSharp.Constraints;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Abstractions;

namespace PostSharp.Settings.Metalama.Telemetry
{
    /// <summary>
    /// Metalama-specific logic for telemetry. All Metalama-specific code should be concentrated into this class to minimize
    /// accidental Metalama dependencies.
    /// </summary>
    [Synchronized]
    internal class MetalamaMetricsUtilities : IMetricsUtilities
    {
        private readonly SetMetric _usedFeatures = new SetMetric("UsedFeatures");
        private readonly Int32Metric _exceptionsPerSessionCount = new Int32Metric("Exceptions.PerSessionCount");
        private IUsageReporter? _usageReporter;
        private IUsageSession? _session;
        private string? _visualStudioVersion;
        private string? _visualStudioEdition;
        private readonly IServiceProvider serviceProvider;

        public MetalamaMetricsUtilities(IServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider;
        }

        private void StartSession()
        {
            // If no reporter is available, both fields stay null and every later session call does
            // nothing.
            this._usageReporter = this.serviceProvider.GetBackstageService<IUsageReporter>();
            this._session = this._usageReporter?.StartSession("VisualStudioUsage");
            this._session?.Metrics.Add(this._usedFeatures);
            this._session?.Metrics.Add(this._exceptionsPerSessionCount);
        }

        public void FlushFeatureUsage(bool isIntermediate)
        {
            // Ends the current session; with isIntermediate false no new one starts, so later
            // version or edition updates are only cached.
            this._session?.Dispose();

            if (isIntermediate)
            {
                // A new session holds only the feature set and counter, so the cached version and
                // edition are attached again.
                this.StartSession();
                this.AddVisualStudioVersion();
                this.AddVisualStudioEdition();
            }
        }

        public void IncrementExceptionsPerSessionCount()
        {
            this._exceptionsPerSessionCount.Increment();
        }


        public void ReportFeatureUsage(string feature)
        {
            // This code never clears the set, so features carry over into each later session.
            this._usedFeatures.Set.Add(feature);
        }

        public void SetVisualStudioEdition(string? edition)
        {
            this._visualStudioEdition = edition;
            // Attached at once when a session is open; otherwise kept for the next intermediate
            // flush.
            this.AddVisualStudioEdition();
        }

        private void AddVisualStudioEdition()
        {
            this._session?.Metrics.Add(new StringMetric("VisualStudio.Edition", this._visualStudioEdition));
        }

        public void SetVisualStudioVersion(string? version)
        {
            this._visualStudioVersion = version;
            this.AddVisualStudioVersion();
        }

        private void AddVisualStudioVersion()
        {
            this._session?.Metrics.Add(new StringMetric("VisualStudio.Version", this._visualStudioVersion));
        }
    }
}
