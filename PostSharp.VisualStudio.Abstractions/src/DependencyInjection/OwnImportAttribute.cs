/*
 * Provides an import whose values come from OwnServiceProvider.Instance instead of MEF. At build
 * time it checks that the annotated field or property is an AsyncRef or belongs to an
 * async-initialized type. It also requires thread-aware declaring types to mark the member as
 * explicitly synchronized. At run time the single and list lookups both wait until any resolved
 * IAsyncInitializedService has finished initializing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Patterns.Threading;
using PostSharp.Reflection;
using PostSharp.Serialization;

namespace PostSharp.VisualStudio.Abstractions.DependencyInjection
{
    [PSerializable]
    public sealed class OwnImportAttribute : AsyncImportAttribute
    {
        /// <summary>
        /// Static and marked non-serialized; CompileTimeValidate adds each validated contract type
        /// here, and the set ignores duplicates.
        /// </summary>
        [PNonSerialized]
        private static readonly HashSet<Type> _contractTypes = new HashSet<Type>();

        public OwnImportAttribute(Type contractType) : base(contractType)
        {
        }

        public OwnImportAttribute()
        {
        }


        public override bool CompileTimeValidate( LocationInfo locationInfo )
        {
            if ( !base.CompileTimeValidate( locationInfo ) )
            {
                return false;
            }

            // Either the location's type is AsyncRef or the declaring type is async-initialized;
            // failing both gives MY050 and skips the remaining checks.
            if ( !this.IsAsyncRefLocationType && !this.IsAsyncInitializedDeclaringType )
            {
                Message.Write( locationInfo, SeverityType.Error, "MY050",
                    "{0} must be an AsyncRef because the property is marked with [OwnImport] and the type does not derive from AsyncInitializedObject.", locationInfo, locationInfo );
                return false;
            }

            _contractTypes.Add( this.ContractType! );

            // Uses the field when the location is a field, otherwise the property.
            var fieldOrProperty = (MemberInfo)locationInfo.FieldInfo! ?? locationInfo.PropertyInfo!;

            if ( !fieldOrProperty.IsDefined( typeof( ExplicitlySynchronizedAttribute ) ) )
            {
                var aspectRepositoryService = PostSharpEnvironment.CurrentProject.GetService<IAspectRepositoryService>(true);

                // Runs after aspect discovery completes so HasAspect sees every ThreadAware type;
                // the MY005 error does not change the true returned below.
                aspectRepositoryService.AspectDiscoveryCompleted += (_, _) =>
                {
                    if ( aspectRepositoryService.HasAspect( locationInfo.DeclaringType!, typeof( ThreadAwareAttribute ) ) )
                    {
                        Message.Write( locationInfo, SeverityType.Error, "MY005", "{0} must have [ExplicitlySynchronized].", locationInfo );
                    }
                };
            }

            return true;
        }

        protected override Task<object?> GetServiceCoreAsync(
            CancellationToken cancellationToken )
            => GetInitializedServiceAsync( this.ContractType!, cancellationToken );

        /// <summary>The own service of the contract, once it is initialized.</summary>
        internal static async Task<object?> GetInitializedServiceAsync( Type contractType,
            CancellationToken cancellationToken )
        {
            var service = 
                await OwnServiceProvider.Instance.GetServiceAsync( contractType );

            // A null result or a service without async initialization is returned without waiting.
            if ( service is IAsyncInitializedService asyncInitializedService )
            {
                await asyncInitializedService.WhenInitializedAsync( cancellationToken );
            }

            return service;
        }

        protected override async Task GetServicesCoreAsync( IList list,
            CancellationToken cancellationToken )
        {
            await OwnServiceProvider.Instance.GetServicesAsync( this.ContractType!, list );

            // Created only if some initialization is still pending; e.g. of three services, one
            // initialized, one without async initialization and one pending, it holds one task,
            // and with none pending nothing is awaited.
            List<Task>? tasks = null;

            // Walks the whole list after it is filled, so items the caller put in beforehand are
            // also checked.
            foreach ( var o in list )
            {
                if ( o is IAsyncInitializedService asyncInitializedService )
                {
                    var task = asyncInitializedService.WhenInitializedAsync( cancellationToken );

                    if ( !task.IsCompleted )
                    {
                        if ( tasks == null )
                        {
                            tasks = new List<Task>();
                        }

                        tasks.Add( task );
                    }
                }
            }

            if ( tasks != null )
            {
                await Task.WhenAll( tasks );
            }
        }
    }
}
