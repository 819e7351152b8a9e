using System;
using System.Collections;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Aspects;
using PostSharp.Serialization;
using PostSharp.VisualStudio.Abstractions.Services.ProjectSystem;

namespace PostSharp.VisualStudio.Abstractions.DependencyInjection
{
    /// <summary>
    /// Build-time aspect that exports the class as an own service under the given contracts, created
    /// when the services of its package are loaded.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class )]
    public sealed class AutoExportServiceAttribute : OwnExportAttribute
    {
        public AutoExportServiceAttribute( params Type[] contractTypes ) : base( contractTypes ) { }
    }

    /// <summary>
    /// Marks an exported service of which one instance is shared by every importer.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class )]
    public sealed class SharedAttribute : Attribute { }

    /// <summary>
    /// Marks a service that starts only after the service of the given contract.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class, AllowMultiple = true )]
    public sealed class DependentServiceAttribute : Attribute
    {
        public DependentServiceAttribute( Type serviceType ) => this.ServiceType = serviceType;

        public Type ServiceType { get; }
    }

    /// <summary>
    /// The service that is available once the extension has finished its initialization.
    /// </summary>
    public interface IInitializedService : IAsyncInitializedService { }

    /// <summary>
    /// Build-time aspect that imports every property of the class with a private setter, as if each had
    /// <see cref="ImportAttribute"/>.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class )]
    public sealed class ImportManuallyAttribute : TypeLevelAspect
    {
        /// <summary>Whether a property may stay null when its service is not found.</summary>
        public bool Optional { get; set; } = true;
    }

    /// <summary>
    /// Marks a service whose imports are bound when it is created, not on first use.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class )]
    public sealed class EarlyBoundAttribute : Attribute { }

    /// <summary>
    /// Marks a service whose imported properties must all be exported by some package.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class )]
    public sealed class RequireExportedPropertiesAttribute : Attribute { }

    /// <summary>
    /// Build-time aspect on an asynchronous method whose callers do not await it: the method runs in
    /// the service's initialization context and its exceptions are reported.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method )]
    public sealed class AsyncMethodInterceptorAttribute : MethodInterceptionAspect { }

    /// <summary>
    /// Imports the <see cref="WorkspaceProvider"/>, which hands out the IDE's Roslyn workspace.
    /// </summary>
    [PSerializable]
    public sealed class ImportWorkspaceAttribute : AsyncImportAttribute
    {
        public ImportWorkspaceAttribute() : base( typeof(WorkspaceProvider) ) { }

        protected override async Task<object?> GetServiceCoreAsync( CancellationToken cancellationToken )
            => await OwnServiceProvider.Instance.GetServiceAsync( this.ContractType );

        protected override Task GetServicesCoreAsync( IList list, CancellationToken cancellationToken ) => throw new NotSupportedException();
    }
}
