/*
 * Holds the state for one Visual Studio solution: its projects, plus project targets indexed both
 * by target ID and by Roslyn project ID. It gathers the distinct aspect databases of all targets
 * and re-raises their change events as solution-level events. Reset empties the collections and
 * resets the databases in place. Dispose also completes adding to Projects, which affects callers
 * waiting in WaitForProjectAsync.
 */
using Microsoft.CodeAnalysis;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.Services.AspectFramework;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Package.Services.ProjectSystem
{
    /// <summary>
    /// Represents a Visual Studio solution.
    /// </summary>
    public class PsSolutionInfo : ISolutionInfo, IDisposable
    {
        /// <summary>
        /// A new random value per instance, used only by ToString to tell solution instances apart.
        /// </summary>
        private readonly Guid _guid = Guid.NewGuid();

        public ProjectInfoCollection Projects { get; } = new();

        IEnumerable<IProjectInfo> ISolutionInfo.Projects => this.Projects;

        public ProjectTargetInfoCollection ProjectTargets { get; } = new();

        public ProjectTargetInfoByRoslynIdCollection ProjectTargetsByRoslynId { get; } = new();

        /// <summary>
        /// Starts empty, so the first RefreshAspectDatabases call has nothing to unsubscribe.
        /// </summary>
        public IEnumerable<IAspectDatabase> AspectDatabases { get; private set; } = Array.Empty<IAspectDatabase>();

        internal void RefreshAspectDatabases()
        {
            // Handlers must come off the old set first; otherwise a database kept across refreshes
            // would get a second subscription and raise every event twice.
            foreach (var aspectDatabase in this.AspectDatabases)
            {
                aspectDatabase.AspectClassesChanged -= this.OnAspectClassesChanged;
                aspectDatabase.AspectInstancesChanged -= this.OnAspectInstancesChanged;
            }

            // Distinct keeps a database shared by several targets from being subscribed more than
            // once. ToImmutableArray fixes the set, so later enumerations do not call
            // GetAspectDatabase again.
            this.AspectDatabases =
                this.Projects
                    .SelectMany(x => x.Targets)
                    .Select(x => x.AspectFramework.GetAspectDatabase(x))
                    .Distinct()
                    .ToImmutableArray();

            foreach (var aspectDatabase in this.AspectDatabases)
            {
                // These handlers are never disposed because they create a circular reference, but vanish when the solution is disposed.
                aspectDatabase.AspectClassesChanged += this.OnAspectClassesChanged;
                aspectDatabase.AspectInstancesChanged += this.OnAspectInstancesChanged;
            }

            // Listeners get a class-change notification with a null assembly name after every
            // refresh, even when the set of databases has not changed.
            this.OnAspectClassesChanged(null);
        }

        public event Action<string?>? AspectClassesChanged;

        /// <summary>
        /// The null-conditional invoke makes raising with no subscribers a no-op.
        /// </summary>
        private void OnAspectClassesChanged(string? assemblyName) => this.AspectClassesChanged?.Invoke(assemblyName);

        public event Action<string?>? AspectInstancesChanged;

        private void OnAspectInstancesChanged(string? assemblyName) => this.AspectInstancesChanged?.Invoke(assemblyName);

        /// <summary>
        /// Completes once Projects can supply the project with this ID; its waiting and
        /// cancellation behaviour is that of ProjectInfoCollection.AwaitAsync.
        /// </summary>
        public async ValueTask<IProjectInfo> WaitForProjectAsync(PsProjectId projectId, CancellationToken cancellationToken)
            => await this.Projects.AwaitAsync(projectId, cancellationToken);

        /// <summary>
        /// Resets the current solution.
        /// </summary>
        public void Reset()
        {
            // AspectDatabases and their event subscriptions are kept; only the contents of each
            // database are reset below.
            this.Projects.Clear();
            this.ProjectTargets.Clear();
            this.ProjectTargetsByRoslynId.Clear();

            foreach (var aspectDatabase in this.AspectDatabases)
            {
                aspectDatabase.Reset();
            }
        }

        public override string ToString() => "SolutionInfo: " + _guid;

        /// <summary>
        /// A plain indexer lookup, so an unknown ID behaves however the collection's indexer
        /// handles a missing key.
        /// </summary>
        public IProjectTargetInfo GetProjectTarget(ProjectId id)
            => this.ProjectTargetsByRoslynId[id];

        public IProjectTargetInfo GetProjectTarget(PsProjectTargetId projectTargetId)
            => this.ProjectTargets[projectTargetId];

        public IProjectInfo GetProject(IVsHierarchy hierarchy)
            => this.Projects[hierarchy];

        /// <summary>
        /// Unlike Reset, this neither resets the aspect databases nor unsubscribes from them.
        /// Adding is completed before clearing, so Projects takes no new entries after this point.
        /// </summary>
        public void Dispose()
        {
            this.Projects.CompleteAdding();
            this.Projects.Clear();
            this.ProjectTargets.Clear();
            this.ProjectTargetsByRoslynId.Clear();
        }
    }
}
