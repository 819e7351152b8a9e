// Plain stand-in for the IDE's project system (CPS), which is not served: the IDE is a host and hands
// these objects in. Only the members the extension calls are declared.
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel.Composition;
using System.Threading;
using System.Threading.Tasks;
using MsBuildProject = Microsoft.Build.Evaluation.Project;

namespace Microsoft.VisualStudio.ProjectSystem
{
    /// <summary>Says which projects (by capability expression) a part applies to.</summary>
    [AttributeUsage( AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true )]
    public sealed class AppliesToAttribute : Attribute
    {
        public AppliesToAttribute( string appliesTo ) => this.AppliesTo = appliesTo;

        public string AppliesTo { get; }
    }

    public interface IProjectConfiguration
    {
        IImmutableDictionary<string, string> Dimensions { get; }
    }

    public interface UnconfiguredProject
    {
        string FullPath { get; }

        IEnumerable<ConfiguredProject> LoadedConfiguredProjects { get; }

        Task<ConfiguredProject?> GetSuggestedConfiguredProjectAsync();
    }

    public interface ConfiguredProject
    {
        UnconfiguredProject UnconfiguredProject { get; }

        IProjectConfiguration ProjectConfiguration { get; }

        ConfiguredProjectServices Services { get; }
    }

    public interface ConfiguredProjectServices
    {
        IProjectService ProjectService { get; }
    }

    public interface IProjectService
    {
        ProjectServices Services { get; }
    }

    public interface ProjectServices
    {
        IProjectLockService ProjectLockService { get; }
    }

    /// <summary>Access to the MSBuild project of a configured project while a lock is held.</summary>
    public interface IProjectLockAccess
    {
        Task<MsBuildProject> GetProjectAsync( ConfiguredProject project, CancellationToken cancellationToken = default );

        Task CheckoutAsync( string file );

        Task ReleaseAsync();
    }

    public interface IProjectLockService
    {
        Task<T> ReadLockAsync<T>( Func<IProjectLockAccess, Task<T>> read, CancellationToken cancellationToken = default );

        Task WriteLockAsync( Func<IProjectLockAccess, Task> write, CancellationToken cancellationToken = default );
    }
}

namespace Microsoft.VisualStudio.ProjectSystem.Properties
{
    /// <summary>Implemented by the browse objects of CPS projects.</summary>
    public interface IVsBrowseObjectContext
    {
        UnconfiguredProject UnconfiguredProject { get; }
    }
}

namespace Microsoft.VisualStudio.ProjectSystem.VS.Properties
{
    /// <summary>A page of the project designer.</summary>
    public interface IPageMetadata
    {
        string Name { get; }

        Guid PageGuid { get; }

        int PageOrder { get; }

        bool HasConfigurationCondition { get; }
    }

    /// <summary>Exported by the extensions that add pages to the project designer of the projects they apply to.</summary>
    public interface IVsProjectDesignerPageProvider
    {
        Task<IReadOnlyCollection<IPageMetadata>> GetPagesAsync();
    }
}

namespace Microsoft.VisualStudio.ProjectSystem.Build
{
    /// <summary>Exports a provider of global properties for the builds of the projects it applies to.</summary>
    [MetadataAttribute]
    [AttributeUsage( AttributeTargets.Class, AllowMultiple = false )]
    public sealed class ExportBuildGlobalPropertiesProviderAttribute : ExportAttribute
    {
        public ExportBuildGlobalPropertiesProviderAttribute( bool defaultGlobalPropertiesProvider = false )
            : base( typeof(StaticGlobalPropertiesProviderBase) )
        {
            this.DefaultGlobalPropertiesProvider = defaultGlobalPropertiesProvider;
        }

        public bool DefaultGlobalPropertiesProvider { get; }
    }

    /// <summary>Gives global properties that do not depend on the project's state.</summary>
    public abstract class StaticGlobalPropertiesProviderBase
    {
        public abstract Task<IImmutableDictionary<string, string>> GetGlobalPropertiesAsync( CancellationToken cancellationToken );
    }
}
