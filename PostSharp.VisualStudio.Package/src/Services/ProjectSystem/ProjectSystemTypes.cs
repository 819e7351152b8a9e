using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Build.Evaluation;
using Project = Microsoft.Build.Evaluation.Project;
using Microsoft.CodeAnalysis;
using Microsoft.VisualStudio.ProjectSystem.Properties;
using NuGet.Frameworks;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.Model.Collections;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.Services.AspectFramework;
using PostSharp.VisualStudio.Abstractions.Utils;
using PostSharp.VisualStudio.Abstractions.Services.Dependencies;
using PostSharp.VisualStudio.Abstractions.Services.TargetFrameworks;

namespace PostSharp.VisualStudio.Package.Services.ProjectSystem
{
    /// <summary>
    /// A project as the IDE's code model sees it: its identity, name and file.
    /// </summary>
    [Immutable]
    internal sealed class PsDteProjectInfo
    {
        private PsDteProjectInfo( EnvDTE.Project dteProject, PsProjectId id, string name, string path )
        {
            this.DteProject = dteProject;
            this.Id = id;
            this.Name = name;
            this.Path = path;
        }

        public EnvDTE.Project DteProject { get; }

        public PsProjectId Id { get; }

        public string Name { get; }

        public string Path { get; }

        /// <summary>Gives false for a project of a kind that is not supported or that has no file.</summary>
        public static bool TryCreate( EnvDTE.Project dteProject, out PsDteProjectInfo info )
        {
            var path = dteProject.IsSupportedProjectKind() ? dteProject.FileName : null;

            if ( string.IsNullOrEmpty( path ) )
            {
                info = null!;
                return false;
            }

            var configuration = dteProject.ConfigurationManager?.GetActiveConfigurationSafe();
            var id = new PsProjectId( path, configuration?.ConfigurationName, configuration?.PlatformName );
            info = new PsDteProjectInfo( dteProject, id, dteProject.GetNameSafe(), path! );
            return true;
        }
    }

    /// <summary>
    /// What is needed to reach the MSBuild project of a project: its name, its file and, for a project of
    /// the new project system, its browse-object context.
    /// </summary>
    [Immutable]
    public sealed class MsBuildProjectInfo
    {
        public MsBuildProjectInfo( string projectName, string projectPath, IVsBrowseObjectContext? projectCpsContext )
        {
            this.ProjectName = projectName;
            this.ProjectPath = projectPath;
            this.ProjectCpsContext = projectCpsContext!;
        }

        public string ProjectName { get; }

        public string ProjectPath { get; }

        public IVsBrowseObjectContext ProjectCpsContext { get; }
    }

    /// <summary>
    /// Runs reads and writes on the MSBuild project of a project, in a given configuration.
    /// </summary>
    public interface IProjectAccessor
    {
        ValueTask<T> ExecuteReadAsync<T>( MsBuildProjectInfo msBuildProjectInfo, ImmutableDictionary<string, string> configuration, Func<Project, T> readFunction );

        ValueTask ExecuteWriteAsync( MsBuildProjectInfo msBuildProjectInfo, ImmutableDictionary<string, string> configuration, Action<Project> writeAction );
    }

    /// <summary>
    /// Reaches the MSBuild projects of the legacy project system through the global project collection,
    /// loading a project with the configuration's global properties when it is not loaded yet.
    /// </summary>
    [Immutable]
    internal sealed class LegacyProjectAccessor : IProjectAccessor
    {
        public static LegacyProjectAccessor Instance { get; } = new();

        private LegacyProjectAccessor() { }

        private static Project GetProject( MsBuildProjectInfo info, ImmutableDictionary<string, string>? configuration )
        {
            var collection = ProjectCollection.GlobalProjectCollection;
            var properties = configuration ?? ImmutableDictionary<string, string>.Empty;

            return collection.GetLoadedProjects( info.ProjectPath )
                       .FirstOrDefault( p => properties.All( kv => string.Equals( p.GetPropertyValue( kv.Key ), kv.Value, StringComparison.OrdinalIgnoreCase ) ) )
                   ?? collection.LoadProject( info.ProjectPath, properties.ToDictionary( kv => kv.Key, kv => kv.Value ), null );
        }

        public ValueTask<T> ExecuteReadAsync<T>( MsBuildProjectInfo msBuildProjectInfo, ImmutableDictionary<string, string> configuration, Func<Project, T> readFunction )
            => new( readFunction( GetProject( msBuildProjectInfo, configuration ) ) );

        public ValueTask ExecuteWriteAsync( MsBuildProjectInfo msBuildProjectInfo, ImmutableDictionary<string, string> configuration, Action<Project> writeAction )
        {
            var project = GetProject( msBuildProjectInfo, configuration );
            writeAction( project );
            project.Save();

            return default;
        }
    }

    /// <summary>
    /// One target framework of a project: the Roslyn project that compiles it, the aspect framework that
    /// serves it and the watcher of its build output.
    /// </summary>
    public sealed class PsProjectTargetInfo : IProjectTargetInfo
    {
        private readonly Lazy<ImmutableDictionary<string, ResolvedAssemblyReference>> _references;

        private PsProjectTargetInfo( PsProjectInfo project, ProjectId roslynProjectId, Solution roslynSolution, IAspectFramework aspectFramework, string? targetFramework )
        {
            this.OutputPath = roslynSolution.GetProject( roslynProjectId )?.OutputFilePath;
            this._references = new( () => new ProjectReferencesResolver( roslynSolution, this ).ResolveReferences() );
            this.Project = project;
            this.RoslynProjectId = roslynProjectId;
            this.AspectFramework = aspectFramework;
            this.Id = new PsProjectTargetId( project.Id, targetFramework );
            this.Name = targetFramework == null ? project.Name ?? "" : $"{project.Name}({targetFramework})";
            this.TargetFramework = targetFramework == null ? NuGetFramework.AnyFramework : NuGetFramework.Parse( targetFramework );
            this.Watcher = aspectFramework.GetProjectWatcher( this );
        }

        /// <summary>
        /// Creates the target of a project; gives null when the project is not in a solution or the
        /// Roslyn project is not in the Roslyn solution.
        /// </summary>
        public static ValueTask<PsProjectTargetInfo?> CreateAsync(
            PsProjectInfo project,
            ProjectId roslynProjectId,
            Solution roslynSolution,
            IAspectFramework aspectFramework,
            string? targetFramework )
            => new( project.Solution == null || roslynSolution.GetProject( roslynProjectId ) == null
                        ? null
                        : new PsProjectTargetInfo( project, roslynProjectId, roslynSolution, aspectFramework, targetFramework ) );

        public PsProjectTargetId Id { get; }

        public string Name { get; }

        public PsProjectInfo Project { get; }

        IProjectInfo IProjectTargetInfo.Project => this.Project;

        public PsSolutionInfo Solution => this.Project.Solution!;

        ISolutionInfo IProjectTargetInfo.Solution => this.Solution;

        /// <summary>The assembly that the build of the target writes.</summary>
        public string? OutputPath { get; }

        public LibraryCompatibilitySet CompatibleFrameworks => FrameworkVersionUtils.ParseMoniker( this.TargetFramework.DotNetFrameworkName );

        /// <summary>Finds, among the projects that the target references, the one that builds the named assembly.</summary>
        public bool TryGetResolvedProjectReference( string assemblyName, out ResolvedAssemblyReference reference )
            => this._references.Value.TryGetValue( assemblyName, out reference! );

        public ValueTask<bool> ExecuteReadAsync( Func<Project, bool> read ) => this.Project.ReadAsync( read );

        public ProjectId RoslynProjectId { get; }

        public NuGetFramework TargetFramework { get; }

        public IAspectFramework AspectFramework { get; }

        public IProjectWatcher Watcher { get; }

        public override string ToString() => this.Name;
    }

    /// <summary>
    /// Project targets keyed by their identity.
    /// </summary>
    public class ProjectTargetInfoCollection : ConcurrentKeyedCollection<PsProjectTargetId, PsProjectTargetInfo>
    {
        protected override PsProjectTargetId GetKeyForItem( PsProjectTargetInfo item ) => item.Id;
    }

    /// <summary>
    /// Gives the project maps, each pairing the IDE's project with its Roslyn projects.
    /// </summary>
    internal interface IProjectMapSource
    {
        IEnumerable<ProjectMap> GetAll();

        void Reset();
    }

    /// <summary>
    /// Told when the project maps changed.
    /// </summary>
    internal interface IProjectMapChangedEventsListener
    {
        void OnProjectMapChanged();
    }
}
