/*
 * Works out which Metalama.Framework version each Roslyn project references, caches that per
 * project, and uses it to fetch a matching compiler service provider from the design-time consumer
 * entry point. The version comes from a direct compilation or file reference to the framework
 * assembly. Failing that, it comes from the first referenced project that has one, and each such
 * lookup records the referencing project as a backward dependency of the referenced one. After
 * initialization, workspace project changes evict the changed project's cache entry and,
 * recursively, those of its recorded dependents. ProjectChanged is raised at once, and the IDs are
 * queued so ProjectChangedDelayed is raised for them when the quiet-period timer ticks.
 */
using Metalama.Backstage.Diagnostics;
using Metalama.Backstage.Extensibility;
using Metalama.Framework.DesignTime.Contracts.EntryPoint;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Profiling;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Services.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.Threading;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace PostSharp.VisualStudio.Metalama;

[OwnExport]
internal class MetalamaServiceProvider : AsyncInitializedObject
{
    private const string _ourAssemblyName = "Metalama.Framework";
    private const string _ourAssemblyPathSuffix = @"\Metalama.Framework.dll";
    private static readonly ILogger _logger = BackstageServiceFactory.ServiceProvider.GetLoggerFactory().GetLogger( "MetalamaServiceProvider" );
    /// <summary>
    /// Version of the Roslyn C# assembly loaded in this process; IsSupportedMetalamaVersion uses
    /// its major number to decide whether any Metalama version check applies.
    /// </summary>
    private static readonly Version _roslynVersion = typeof(CSharpCompilation).Assembly.GetName().Version;

    public static IDesignTimeEntryPointConsumer ConsumerEntryPoint { get; }

    static MetalamaServiceProvider()
    {
        _logger.Trace?.Log( $"Getting the consumer. Contract versions: {string.Join( ", ", CurrentContractVersions.All.Select( x => $"{x.Version} -> {x.Revision}" ) )}" );
        // The consumer is obtained once per process for the full set of contract versions, and the
        // mismatch callback is registered right after so incompatible providers are logged.
        ConsumerEntryPoint = DesignTimeEntryPointManager.Instance.GetConsumer( CurrentContractVersions.All );
        ConsumerEntryPoint.ObserveOnContractVersionMismatchDetected( OnContractVersionMismatchDetected );
    }


    /// <summary>
    /// Holds project IDs between OnProjectChanged and the next timer Tick. A concurrent queue is
    /// used because enqueueing and draining happen in different handlers.
    /// </summary>
    private readonly ConcurrentQueue<ProjectId> _changedProjectBuffer = new();

    private readonly QuietPeriodTimer _quietPeriodTimer;

    public MetalamaServiceProvider()
    {
        // The quiet period is one second.
        this._quietPeriodTimer = new QuietPeriodTimer( TimeSpan.FromSeconds( 1 ), _logger );
        this._quietPeriodTimer.Tick += this.OnTimerTick;
    }

    // ReSharper disable once HeapView.ObjectAllocation.Evident
    [ImportWorkspace]
    private WorkspaceProvider WorkspaceProvider { get; set; }

    private void OnTimerTick( object? sender, EventArgs e )
    {
        using ( MainThreadPerformanceMonitor.Enter( "MetalamaServiceProvider.OnTimerTick" ) )
        {
            _logger.Trace?.Log( $"Sending {this._changedProjectBuffer.Count} delayed project change notifications." );

            // Draining with TryDequeue until empty also delivers IDs enqueued during the loop. The
            // same ID can appear more than once if the project was cached again and changed again
            // before the tick.
            while ( this._changedProjectBuffer.TryDequeue( out var projectId ) )
            {
                this.ProjectChangedDelayed?.Invoke( projectId );
            }
        }
    }

    public event Action<ProjectId>? ProjectChanged;

    public event Action<ProjectId>? ProjectChangedDelayed;

    private void OnProjectChanged( ProjectId projectId )
    {
        using ( MainThreadPerformanceMonitor.Enter( "MetalamaServiceProvider.OnProjectChanged" ) )
        {
            // Removal gates everything, so a project never looked up or already evicted raises
            // nothing. Because each entry is removed before its dependents are visited, the
            // recursion stops on cycles or on projects reached twice.
            if ( this._projectInfoCache.TryRemove( projectId, out var projectInfo ) )
            {
                // The project has changed. Clear the cache for this project.
                _logger.Trace?.Log( $"The project '{projectId}' has changed. Clearing the cache for this project." );
                this.ProjectChanged?.Invoke( projectId );
                this._changedProjectBuffer.Enqueue( projectId );
                this._quietPeriodTimer.Restart();

                // For example, if A references B, B's info lists A. A change to B evicts B, then
                // A, and queues both IDs.
                foreach ( var dependency in projectInfo.BackwardDependencies.Keys )
                {
                    this.OnProjectChanged( dependency );
                }
            }
        }
    }

    protected override Task InitializeAsync( CancellationToken cancellationToken )
    {
        using ( MainThreadPerformanceMonitor.Enter( "MetalamaServiceProvider.InitializeAsync" ) )
        {
            // The performance monitor scope is disposed when the task is returned, so it only
            // covers the synchronous part before the first await.
            async Task InnerInitizalizeAsync( CancellationToken cancellationToken )
            {
                await base.InitializeAsync( cancellationToken );
                var workspace = await this.WorkspaceProvider.GetFinalWorkspaceAsync( cancellationToken );
                // Changes are observed only after base initialization and the final workspace are
                // available; earlier changes are not seen.
                workspace.WorkspaceChanged += this.OnWorkspaceChanged;
            }

            return InnerInitizalizeAsync( cancellationToken );
        }
    }

    private void OnWorkspaceChanged( object? sender, WorkspaceChangeEventArgs args )
    {
        using ( MainThreadPerformanceMonitor.Enter( "MetalamaServiceProvider.OnWorkspaceChanged" ) )
        {
            switch ( args.Kind )
            {
                case WorkspaceChangeKind.ProjectChanged:
                case WorkspaceChangeKind.ProjectRemoved:
                case WorkspaceChangeKind.ProjectReloaded:
                    // Only these three kinds are handled, and all other kinds are ignored. A
                    // change without a project ID is logged and skipped.
                    if ( args.ProjectId != null )
                    {
                        this.OnProjectChanged( args.ProjectId );
                    }
                    else
                    {
                        _logger.Warning?.Log( "ProjectId is not set." );
                    }

                    break;
            }
        }
    }

    private static void OnContractVersionMismatchDetected( ICompilerServiceProvider provider )
    {
        using ( MainThreadPerformanceMonitor.Enter( nameof(OnContractVersionMismatchDetected) ) )
        {
            _logger.Error?.Log( $"Metalama package version {provider.Version} is not compatible with the current version of the VSX." );
        }
    }

    private bool TryGetReferencedMetalamaVersion( Project project, [NotNullWhen( true )] out Version? version )
    {
        using ( MainThreadPerformanceMonitor.Enter( nameof(TryGetReferencedMetalamaVersion) ) )
        {
            var projectInfo = this.GetProjectInfo( project );
            version = projectInfo.MetalamaVersion;

            // A null version means no Metalama reference was found directly or through project
            // references.
            return version != null;
        }
    }

    private readonly ConcurrentDictionary<ProjectId, ProjectInfo> _projectInfoCache = new();

    private ProjectInfo GetProjectInfo( Project project )
    {
        using ( MainThreadPerformanceMonitor.Enter( nameof(GetProjectInfo) ) )
        {
            // The static lambda takes its state as a tuple, so it captures nothing. Under a race,
            // ConcurrentDictionary may run the factory more than once but keeps only one stored
            // result.
            return this._projectInfoCache.GetOrAdd( project.Id, static ( _, x ) => x.Item1.GetProjectInfoImpl( x.Item2 ), (this, project) );
        }
    }

    private ProjectInfo GetProjectInfoImpl( Project project )
    {
        using ( MainThreadPerformanceMonitor.Enter( nameof(GetProjectInfoImpl) ) )
        {
            _logger.Trace?.Log( $"Getting the Metalama version for project '{project.Id}'." );

            foreach ( var reference in project.MetadataReferences )
            {
                switch ( reference )
                {
                    // A same-solution reference to a Metalama.Framework compilation, matched by
                    // assembly name ignoring case. Its version is read from the
                    // AssemblyVersionAttribute string.
                    case CompilationReference compilationReference
                        when string.Equals( compilationReference.Compilation.AssemblyName, _ourAssemblyName, StringComparison.OrdinalIgnoreCase ):
                        var versionAttribute = compilationReference.Compilation.Assembly
                            .GetAttributes()
                            .SingleOrDefault( a => a.AttributeClass?.Name == "AssemblyVersionAttribute" );

                        if ( versionAttribute == null )
                        {
                            _logger.Warning?.Log(
                                $"Cannot get the version number of '{compilationReference.Compilation.AssemblyName}': no AssemblyVersionAttribute attribute." );

                            // A framework compilation without a version attribute ends the search
                            // with no version; project references are not tried.
                            return new ProjectInfo( null );
                        }
                        else
                        {
                            var argument = versionAttribute.ConstructorArguments[0];
                            var version = new Version( (string) argument.Value! );

                            _logger.Trace?.Log( $"Found Metalama v{version}' in '{compilationReference.Display}' in project '{project.Id}'." );

                            return new ProjectInfo( version );
                        }

                    // A binary reference whose file path ends with the framework DLL name. Its
                    // version is read from the file's assembly metadata.
                    case PortableExecutableReference { FilePath: { } filePath } when filePath.EndsWith( _ourAssemblyPathSuffix, StringComparison.OrdinalIgnoreCase ):
                        var assemblyName = AssemblyName.GetAssemblyName( filePath );
                        _logger.Trace?.Log( $"Found Metalama v{assemblyName.Version}' from '{filePath}' in project '{project.Id}'." );

                        return new ProjectInfo( assemblyName.Version );
                }
            }

            // We did not find Metalama. Try project references.
            foreach ( var reference in project.ProjectReferences )
            {
                var referencedProject = project.Solution.GetProject( reference.ProjectId );

                if ( referencedProject == null )
                {
                    _logger.Warning?.Log( $"Cannot resolve project reference '{reference.ProjectId}' in project '{project.Id}'." );
                }
                else
                {
                    var referencedProjectInfo = this.GetProjectInfo( referencedProject );
                    // This is recorded before the version check, so the dependency is kept even
                    // when the referenced project has no Metalama. Later changes to that project
                    // then still evict this one.
                    referencedProjectInfo.BackwardDependencies.TryAdd( project.Id, project.Id );

                    if ( referencedProjectInfo.MetalamaVersion != null )
                    {
                        _logger.Trace?.Log(
                            $"Found Metalama v{referencedProjectInfo.MetalamaVersion}' from project reference '{reference.ProjectId}' in project '{project.Id}'." );

                        // The first referenced project with a version wins, in ProjectReferences
                        // order.
                        return new ProjectInfo( referencedProjectInfo.MetalamaVersion );
                    }
                }
            }

            _logger.Trace?.Log( $"Metalama was not found in project '{project.Id}'." );

            // The negative result is cached too, so the project is not rescanned until a change
            // evicts it.
            return new ProjectInfo( null );
        }
    }

    /// <summary>
    /// Both this and IsUnsupportedMetalamaProject return false when no reference is found. The
    /// &amp;&amp; short-circuits, so IsSupportedMetalamaVersion never receives null from these
    /// callers.
    /// </summary>
    public bool IsSupportedMetalamaProject( Project project )
        => this.TryGetReferencedMetalamaVersion( project, out var version ) && IsSupportedMetalamaVersion( version );

    public bool IsUnsupportedMetalamaProject( Project project )
        => this.TryGetReferencedMetalamaVersion( project, out var version ) && !IsSupportedMetalamaVersion( version );

    private static bool IsSupportedMetalamaVersion( Version? version )
    {
        using ( MainThreadPerformanceMonitor.Enter( nameof(IsSupportedMetalamaVersion) ) )
        {
            // With Roslyn 5 or later, only the listed Metalama lines qualify. For example,
            // 2025.1.14 gives false and 2025.1.15 gives true, while any other major/minor pair
            // such as 2024.2 gives false.
            if ( _roslynVersion.Major >= 5 )
            {
                return (version.Major, version.Minor) switch
                {
                    (2025, 1) => version.Build >= 15,
                    (2025, 2) => version.Build >= 5,
                    (2026, 1) => version.Build >= 2,
                    _         => false
                };
            }
            else
            {
                // With an older Roslyn, every found version counts as supported.
                return true;
            }
        }
    }

    public async ValueTask<ICompilerServiceProvider?> GetServiceProviderAsync( Project project, CancellationToken cancellationToken )
    {
        if ( !this.TryGetReferencedMetalamaVersion( project, out var version ) )
        {
            _logger.Trace?.Log( $"Cannot find a Metalama reference in project '{project.Name}'." );

            return null;
        }

        // The version found for the project selects the provider the consumer returns.
        return await ConsumerEntryPoint.GetServiceProviderAsync( version, cancellationToken );
    }

    /// <returns>The service of the project's target framework compiler, if it is found.</returns>
    public async Task<T?> GetCompilerServiceAsync<T>( Project project, CancellationToken cancellationToken )
    {
        var serviceProvider = await this.GetServiceProviderAsync( project, cancellationToken );

        if ( serviceProvider == null )
        {
            return default;
        }

        // If the provider returns null for this type, the cast yields null, the same result as
        // when no provider is found.
        return (T?) serviceProvider.GetService( typeof(T) );
    }

    private class ProjectInfo
    {
        public ProjectInfo( Version? metalamaVersion )
        {
            this.MetalamaVersion = metalamaVersion;
            this.BackwardDependencies = new ConcurrentDictionary<ProjectId, ProjectId>();
        }

        public Version? MetalamaVersion { get; }

        /// <summary>
        /// Used as a set of dependent project IDs, with each key stored as its own value.
        /// OnProjectChanged reads its keys to cascade eviction.
        /// </summary>
        public ConcurrentDictionary<ProjectId, ProjectId> BackwardDependencies { get; }
    }
}
