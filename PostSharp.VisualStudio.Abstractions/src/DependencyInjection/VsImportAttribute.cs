/*
 * An async import attribute that resolves its contract type from the Visual Studio async service
 * provider. At compile time it rejects imports of SVsServiceProvider. At run time it first waits
 * for VsServiceProviderFactory to produce an initialized provider, then asks that provider for one
 * service. Importing several services into a list is not supported. A nested serializer rebuilds
 * the aspect through the protected context constructor and leaves field state to the base
 * serializer.
 */
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Serialization;
using System;
using System.Collections;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Abstractions.DependencyInjection;

[Serializer( typeof(VsImportAttribute.Serializer) )]
public sealed class VsImportAttribute : AsyncImportAttribute
{
    public VsImportAttribute( Type contractType ) : base( contractType ) { }

    public VsImportAttribute() { }

    public override bool CompileTimeValidate( LocationInfo locationInfo )
    {
        // Base validation runs first, and a failure there returns false before the contract check.
        if ( !base.CompileTimeValidate( locationInfo ) )
        {
            return false;
        }

        // The match is on the simple type name only, so any contract type with that name, whatever
        // its namespace, is rejected.
        if ( this.ContractType.Name == nameof(Microsoft.VisualStudio.Shell.SVsServiceProvider ))
        {
            Message.Write( locationInfo, SeverityType.Error, "MY014", "Cannot import service of type {0} for {1}. Use {2}.{3} instead.", nameof(Microsoft.VisualStudio.Shell.SVsServiceProvider), locationInfo, nameof(VsServiceProviderFactory), nameof(VsServiceProviderFactory.SyncServiceProvider) );

            return false;
        }

        return true;
    }

    protected override async Task<object?> GetServiceCoreAsync( CancellationToken cancellationToken )
    {
        // There are two awaits: the inner one waits for the provider to finish initializing, and
        // the outer one waits for the service lookup. The result can be null.
        return await (await VsServiceProviderFactory.GetInitializedProviderAsync( cancellationToken )).AsyncServiceProvider.GetServiceAsync( this.ContractType );
    }

    protected override Task GetServicesCoreAsync( IList list, CancellationToken cancellationToken )
    {
        // Collection imports throw instead of filling the list.
        throw new NotSupportedException();
    }

    protected VsImportAttribute( PortableFormatterConstructorContext? context ) : base( context ) { }

    public class Serializer : AsyncImportAttribute.Serializer
    {
        public Serializer() { }

        public override void SerializeObject( object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments )
        {
            base.SerializeObject( obj, constructorArguments, initializationArguments );

            // The cast throws if obj is not a VsImportAttribute, and the aspect adds no fields of
            // its own to write.
            var aspect = (VsImportAttribute) obj;
        }

        public override void DeserializeFields( object obj, IArgumentsReader initializationArguments )
        {
            base.DeserializeFields( obj, initializationArguments );

            var aspect = (VsImportAttribute) obj;
        }

        public override object CreateInstance( Type type, IArgumentsReader constructorArguments )
        {
            // A null context builds a blank instance, and the base serializer restores its state
            // in DeserializeFields.
            return new VsImportAttribute( (PortableFormatterConstructorContext?) null );
        }
    }
}
