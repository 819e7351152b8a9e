using System;
using System.Collections;
using System.ComponentModel.Composition.Primitives;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using PostSharp.Serialization;

namespace PostSharp.VisualStudio.Abstractions.DependencyInjection
{
    /// <summary>
    /// Imports a service from the extension's own services, once it is initialized, or, failing that, from the IDE's MEF
    /// exports, or else from the IDE's service provider. A replaceable import asks MEF first, so an export can replace the
    /// own service; a non-exclusive collection import gathers the services of both.
    /// </summary>
    [PSerializable]
    public sealed class ImportAttribute : AsyncImportAttribute
    {
        /// <summary>With no contract type, the contract is the type of the property.</summary>
        public ImportAttribute( params Type[] contractTypes ) : base( contractTypes.Length == 1 ? contractTypes[0] : null! ) { }

        public bool IsReplaceable { get; set; }

        public bool IsExclusive { get; set; } = true;

        /// <summary>Whether the property receives every service of the contract, as a collection.</summary>
        public bool ImportCollection { get; set; }

        public bool Required
        {
            get => !this.IsOptional;
            set => this.IsOptional = !value;
        }

        /// <summary>Whether the property may stay null when no service is found.</summary>
        public bool AllowNull
        {
            get => this.IsOptional;
            set => this.IsOptional = value;
        }

        public bool Optional
        {
            get => this.IsOptional;
            set => this.IsOptional = value;
        }

        public bool TreatMissingAsNull
        {
            get => this.IsOptional;
            set => this.IsOptional = value;
        }

        /// <summary>The contract by name, for a contract whose type this assembly does not see.</summary>
        public string? Name { get; set; }

        /// <summary>The visibility the weaver requires of the importing member.</summary>
        public PostSharp.Reflection.MemberVisibility RequiredImportedMemberVisibility { get; set; }

        protected override async Task<object?> GetServiceCoreAsync( CancellationToken cancellationToken )
        {
            if ( this.IsReplaceable )
            {
                return await GetMefExportsAsync( this.ContractType, ImportCardinality.ZeroOrOne, cancellationToken ) is { Length: > 0 } exports
                    ? exports[0]
                    : await OwnImportAttribute.GetInitializedServiceAsync( this.ContractType, cancellationToken ) ?? await this.GetVsServiceAsync( cancellationToken );
            }

            return await OwnImportAttribute.GetInitializedServiceAsync( this.ContractType, cancellationToken )
                   ?? ( await GetMefExportsAsync( this.ContractType, ImportCardinality.ZeroOrOne, cancellationToken ) ).FirstOrDefault()
                   ?? await this.GetVsServiceAsync( cancellationToken );
        }

        /// <summary>
        /// The service of the IDE's service provider. The IDE serves an interface under the service type named after it
        /// (<c>SVsShell</c> for <c>IVsShell</c> and its later versions, <c>SDTE</c> for <c>DTE2</c>), else under the
        /// interface itself; <see cref="IServiceProvider"/> is the provider itself.
        /// </summary>
        private async Task<object?> GetVsServiceAsync( CancellationToken cancellationToken )
        {
            var serviceProvider = await VsServiceProviderFactory.GetInitializedProviderAsync( cancellationToken );

            if ( this.ContractType == typeof(IServiceProvider) )
            {
                return serviceProvider.SyncServiceProvider;
            }

            var serviceTypeName = "S" + Regex.Replace( this.ContractType.Name, @"^I(?=[A-Z])|\d+$", "" );
            var serviceType = this.ContractType.IsImport ? this.ContractType.Assembly.GetTypes().FirstOrDefault( t => t.Name == serviceTypeName ) : null;

            return await serviceProvider.AsyncServiceProvider!.GetServiceAsync( serviceType ?? this.ContractType );
        }

        protected override async Task GetServicesCoreAsync( IList list, CancellationToken cancellationToken )
        {
            await OwnServiceProvider.Instance.GetServicesAsync( this.ContractType, list );

            if ( !this.IsExclusive || list.Count == 0 )
            {
                foreach ( var export in await GetMefExportsAsync( this.ContractType, ImportCardinality.ZeroOrMore, cancellationToken ) )
                {
                    list.Add( export );
                }
            }
        }

        /// <summary>
        /// What the weaver registers at run time for an import of an <see cref="AsyncInitializedObject"/>: the initialization
        /// assigns the service of the location's type before <c>InitializeAsync</c>.
        /// </summary>
        public static void RegisterAutoInitializedLocation( PostSharp.Reflection.LocationInfo location )
        {
            var import = new ImportAttribute( location.LocationType );
            import.AddAsyncAutoInitializedLocation();
            import.RuntimeInitialize( location );
        }

        internal static async Task<object[]> GetMefExportsAsync( Type contractType, ImportCardinality cardinality, CancellationToken cancellationToken )
        {
            var serviceProvider = await VsServiceProviderFactory.GetInitializedProviderAsync( cancellationToken );

            if ( serviceProvider.ComponentModel == null )
            {
                return Array.Empty<object>();
            }

            // The exports are found off the main thread; their parts are created on it, where there are any.
            var import = new ImportDefinition( _ => true, contractType.FullName!, cardinality, false, false );
            var exports = serviceProvider.ComponentModel.DefaultExportProvider.GetExports( import ).ToList();

            if ( exports.Count == 0 )
            {
                return Array.Empty<object>();
            }

            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync( cancellationToken );

            return exports.Select( e => e.Value ).ToArray();
        }
    }

    /// <summary>
    /// Imports the own service of the contract <typeparamref name="T"/>.
    /// </summary>
    [PSerializable]
    public class ImportBaseAttribute<T> : AsyncImportAttribute
    {
        public ImportBaseAttribute( bool isOptional ) : base( typeof(T) ) => this.IsOptional = isOptional;

        protected override async Task<object?> GetServiceCoreAsync( CancellationToken cancellationToken )
            => await OwnServiceProvider.Instance.GetServiceAsync( this.ContractType );

        protected override Task GetServicesCoreAsync( IList list, CancellationToken cancellationToken ) => throw new NotSupportedException();
    }

    /// <summary>
    /// Imports a service into an <see cref="AsyncRef{T}"/>, which holds a reference to the service once it is
    /// available: the extension's own service or, failing that, the MEF export.
    /// </summary>
    [PSerializable]
    public sealed class ImportByReferenceAttribute : AsyncImportAttribute
    {
        public bool Required
        {
            get => !this.IsOptional;
            set => this.IsOptional = !value;
        }

        protected override async Task<object?> GetServiceCoreAsync( CancellationToken cancellationToken )
            => await OwnServiceProvider.Instance.GetServiceAsync( this.ContractType )
               ?? ( await ImportAttribute.GetMefExportsAsync( this.ContractType, ImportCardinality.ZeroOrOne, cancellationToken ) ).FirstOrDefault();

        protected override Task GetServicesCoreAsync( IList list, CancellationToken cancellationToken ) => throw new NotSupportedException();
    }

    /// <summary>
    /// Imports every service of a contract, from the extension's own services and from MEF.
    /// </summary>
    [PSerializable]
    public sealed class ImportManyAttribute : AsyncImportAttribute
    {
        public ImportManyAttribute( Type contractType ) : base( contractType ) { }

        public ImportManyAttribute() { }

        protected override async Task<object?> GetServiceCoreAsync( CancellationToken cancellationToken )
            => await OwnServiceProvider.Instance.GetServiceAsync( this.ContractType );

        protected override async Task GetServicesCoreAsync( IList list, CancellationToken cancellationToken )
        {
            await OwnServiceProvider.Instance.GetServicesAsync( this.ContractType, list );

            foreach ( var export in await ImportAttribute.GetMefExportsAsync( this.ContractType, ImportCardinality.ZeroOrMore, cancellationToken ) )
            {
                list.Add( export );
            }
        }
    }

    /// <summary>
    /// Imports a service by its service type: the extension's own service or, failing that, the IDE's.
    /// </summary>
    [PSerializable]
    public sealed class ImportServiceAttribute : AsyncImportAttribute
    {
        public ImportServiceAttribute( Type contractType ) : base( contractType ) { }

        public ImportServiceAttribute() { }

        protected override async Task<object?> GetServiceCoreAsync( CancellationToken cancellationToken )
            => await OwnServiceProvider.Instance.GetServiceAsync( this.ContractType )
               ?? await ( await VsServiceProviderFactory.GetInitializedProviderAsync( cancellationToken ) ).AsyncServiceProvider!.GetServiceAsync( this.ContractType );

        protected override Task GetServicesCoreAsync( IList list, CancellationToken cancellationToken ) => throw new NotSupportedException();
    }

    /// <summary>
    /// Marks an import whose service is created only when it is first used.
    /// </summary>
    [AttributeUsage( AttributeTargets.Property )]
    public sealed class LazyAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks a class whose instances finish their initialization asynchronously.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class )]
    public sealed class AsyncInitializedAttribute : Attribute
    {
    }

    /// <summary>
    /// A service that starts with the package.
    /// </summary>
    public interface IAutoStartService
    {
        void StartService();
    }

    /// <summary>
    /// A service that starts asynchronously with the package.
    /// </summary>
    public interface IAsyncAutoStartService
    {
        Task StartServiceAsync( CancellationToken cancellationToken );
    }
}
