using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.VisualStudio.Abstractions.Services.AspectFramework;
using PostSharp.VisualStudio.Abstractions.Services.Dependencies;

namespace PostSharp.VisualStudio.Abstractions.Model.ProjectSystem
{
    /// <summary>
    /// Told when files of the solution are renamed.
    /// </summary>
    public interface IRenamedFilesEventsListener
    {
        void OnFilesRenamed( int count, string[] oldNames, string[] newNames );
    }

    /// <summary>
    /// A project of the open solution.
    /// </summary>
    public interface IProjectInfo
    {
        PsProjectId Id { get; }

        string? Name { get; }

        string? FilePath { get; }

        string? Language { get; }

        ISolutionInfo? Solution { get; }

        IEnumerable<IProjectTargetInfo> Targets { get; }

        bool IsMultiTargeting { get; }

        /// <summary>Whether the project references a licensed product.</summary>
        bool IsVsxLicensed { get; }

        /// <summary>Reads the MSBuild project under the project's lock.</summary>
        ValueTask<T> ReadAsync<T>( Func<Microsoft.Build.Evaluation.Project, T> read );

        /// <summary>Changes the MSBuild project under the project's write lock.</summary>
        ValueTask WriteAsync( Action<Microsoft.Build.Evaluation.Project> write );
    }

    /// <summary>
    /// One target framework of a project: a Roslyn project, with the aspect framework that serves it.
    /// </summary>
    public interface IProjectTargetInfo
    {
        PsProjectTargetId Id { get; }

        string Name { get; }

        IProjectInfo Project { get; }

        ProjectId RoslynProjectId { get; }

        IAspectFramework AspectFramework { get; }

        ISolutionInfo Solution { get; }

        /// <summary>The assembly that the build of the target writes, or null when it is not known.</summary>
        string? OutputPath { get; }

        /// <summary>The frameworks that the target is built for.</summary>
        LibraryCompatibilitySet CompatibleFrameworks { get; }

        /// <summary>Finds, among the projects that the target references, the one that builds the named assembly.</summary>
        bool TryGetResolvedProjectReference( string assemblyName, out ResolvedAssemblyReference reference );

        /// <summary>Reads the MSBuild project of the target.</summary>
        ValueTask<bool> ExecuteReadAsync( Func<Microsoft.Build.Evaluation.Project, bool> read );
    }

    /// <summary>
    /// An assembly that a project target references: its file and the target of the solution that builds it.
    /// </summary>
    public sealed class ResolvedAssemblyReference
    {
        public ResolvedAssemblyReference( string filePath, PsProjectTargetId projectId )
        {
            this.FilePath = filePath;
            this.ProjectId = projectId;
        }

        public string FilePath { get; }

        public PsProjectTargetId ProjectId { get; }
    }

    /// <summary>
    /// The open solution and its projects.
    /// </summary>
    public interface ISolutionInfo
    {
        IEnumerable<IProjectInfo> Projects { get; }

        IEnumerable<IAspectDatabase> AspectDatabases { get; }

        event Action<string?>? AspectClassesChanged;

        event Action<string?>? AspectInstancesChanged;

        IProjectTargetInfo GetProjectTarget( ProjectId id );

        IProjectTargetInfo GetProjectTarget( PsProjectTargetId projectTargetId );

        IProjectInfo GetProject( IVsHierarchy hierarchy );

        ValueTask<IProjectInfo> WaitForProjectAsync( PsProjectId projectId, CancellationToken cancellationToken );
    }

    /// <summary>
    /// The workspace of the IDE: gives the solution that is open, once it is loaded.
    /// </summary>
    public interface IWorkspaceInfo
    {
        /// <summary>The solution, or null until it is loaded.</summary>
        ISolutionInfo? Solution { get; }

        /// <summary>Whether the solution is being loaded or refreshed, and why.</summary>
        bool IsRefreshing { get; }

        string? RefreshingReason { get; }

        event EventHandler SolutionUpdated;

        Task<ISolutionInfo> GetSolutionAsync( CancellationToken cancellationToken );

        /// <summary>Runs the action each time a solution starts opening.</summary>
        void RegisterSolutionOpeningAction( Action action );
    }
}
