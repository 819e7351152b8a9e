/*
 * Registers a class, at compile time, as the implementation of one or more contracts in the
 * compile-time catalogue of own services. CompileTimeValidate makes the class its own contract
 * when none are given, then checks it against its contracts and threading rules, reporting build
 * errors. ProvideAspects records each contract and class pair and adds no aspects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Abstractions.DependencyInjection
{
    [AttributeUsage( AttributeTargets.Class )]
    public class OwnExportAttribute : TypeLevelAspect, IAspectProvider
    {
        /// <summary>
        /// Stays null under the parameterless constructor until CompileTimeValidate fills it in;
        /// ProvideAspects enumerates it.
        /// </summary>
        private Type[] _contractTypes;

        public OwnExportAttribute( params Type[] contractTypes )
        {
            this._contractTypes = contractTypes;
        }
        
        public OwnExportAttribute()
        {
        }
        

        public override bool CompileTimeValidate( Type type )
        {
            // Validation continues after a failure so every rule violation is reported in one
            // build.
            bool isValid = true;

            if (this._contractTypes == null! )
            {
                this._contractTypes = new[] {type};
            }
            else
            {
                foreach ( var contractType in this._contractTypes )
                {
                    if ( !contractType.IsAssignableFrom( type ) )
                    {
                        Message.Write( type, SeverityType.Error, "MY024", "{0} exports {1} but doesn't derive from it.", type, contractType );
                        isValid = false;
                    }
                }
            }
            
            foreach ( var contractType in this._contractTypes )
            {
                // If the class implements IAsyncInitializedService, every contract must too; e.g.
                // exporting such a class under a plain interface gives MY006.
                if ( !typeof(IAsyncInitializedService).IsAssignableFrom(contractType) && 
                     typeof(IAsyncInitializedService).IsAssignableFrom(type))
                {
                    Message.Write( contractType, SeverityType.Error, "MY006", "{0} must derive from {1} because the implementation {2} does.", contractType, nameof(IAsyncInitializedService), type );
                    isValid = false;
                }
            }
            
            
            if (!typeof(IThreadAffineService).IsAssignableFrom( type ))
            {
                var aspectRepository = PostSharpEnvironment.CurrentProject.GetService<IAspectRepositoryService>(true);

                // The check waits until aspect discovery finishes, because HasAspect needs the
                // full set; its MY015 error is written later and does not affect the returned
                // value.
                aspectRepository.AspectDiscoveryCompleted += (_, _) =>
                    {
                        if ( aspectRepository.HasAspect( type, typeof( ThreadAffineAttribute ) ) )
                        {
                            Message.Write( type, SeverityType.Error, "MY015", "{0} must implement {1}.", type, nameof( IThreadAffineService ) );
                        }
                    };
            }

            // Only a public parameterless constructor passes; a class whose constructors all take
            // parameters gets MY016.
            if ( !type.GetConstructors( BindingFlags.Instance | BindingFlags.Public ).Any( constructor =>
                    constructor.GetParameters().Length == 0 && constructor.IsPublic ) )
            {
                Message.Write( type, SeverityType.Error, "MY016", "{0} must have a public default constructor.", type );
                isValid = false;
            }

            return isValid;
        }
        
        
        IEnumerable<AspectInstance> IAspectProvider.ProvideAspects( object targetElement )
        {
            var targetType = (Type) targetElement;
          
            foreach (var contractType in this._contractTypes)
            {
                OwnServiceRepositoryAspect.CompileTimeCatalogue.RegisterService( contractType, targetType );
            }
            
            // The registrations run only when the iterator is enumerated, and it yields no aspect
            // instances.
            yield break;
        }
    }
}
