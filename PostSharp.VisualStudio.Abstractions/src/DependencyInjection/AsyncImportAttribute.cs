/*
 * Imports a service into a field, property or event. At compile time it accepts the location if it
 * is an AsyncRef location or if its declaring type is asynchronously initialized. In the second
 * case it registers the location for automatic initialization. At run time the synchronous
 * accessors start the asynchronous lookup with the application-closing token and accept only a
 * task that has already completed. A nested serializer passes field writing and reading to the
 * base serializer.
 */
using System;
using System.Collections;
using System.Threading.Tasks;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Serialization;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.Abstractions.DependencyInjection
{
    /// <summary>
    /// An attribute that, when applied to a field, property or event of type <c>AsyncRef&lt;T&gt;</c>,
    /// imports a service. If the location is not of that type, its declaring type must be asynchronously
    /// initialized, in which case the location is registered for automatic asynchronous initialization.
    /// </summary>
    [Serializer( typeof(AsyncImportAttribute.Serializer) )]
    public abstract class AsyncImportAttribute : ImportBaseAttribute
    {
        protected AsyncImportAttribute( Type contractType ) : base( contractType )
        {
        }

        protected AsyncImportAttribute() { }

        public override bool CompileTimeValidate( LocationInfo locationInfo )
        {
            // When the base check fails, the method returns false right away, so no MY003 error is
            // written and nothing is registered.
            if ( !base.CompileTimeValidate( locationInfo ) )
            {
                return false;
            }

            if ( !this.IsAsyncRefLocationType )
            {
                if ( !this.IsAsyncInitializedDeclaringType )
                {
                    Message.Write(
                        locationInfo,
                        SeverityType.Error,
                        "MY003",
                        "{0} must be of type AsyncRef<T>, where T is the service to import.",
                        locationInfo );
                    return false;
                }

                // Only locations that are not AsyncRef reach this point, and only after their
                // declaring type passed the check; AsyncRef locations return true without being
                // registered.
                this.AddAsyncAutoInitializedLocation();
            }

            return true;
        }

        /// <summary>
        /// This is a sealed synchronous bridge: derived imports supply GetServicesCoreAsync, which
        /// fills list.
        /// </summary>
        protected sealed override void GetServicesCore( IList list )
        {
            Task task = this.GetServicesCoreAsync( list, ApplicationClosingCancellation.Token );

            // Throwing instead of waiting makes an early read fail at once, rather than block
            // until asynchronous initialization finishes.
            if ( !task.IsCompleted )
            {
                throw new InvalidOperationException(
                    "Cannot access the service before it has been initialized." );
            }

            // The task is complete here, so Wait does not block. A faulted task rethrows its
            // error wrapped in an AggregateException.
            task.Wait();
        }

        /// <summary>
        /// The single-service counterpart of GetServicesCore, with the same rule that the
        /// asynchronous lookup must already be complete.
        /// </summary>
        protected sealed override object GetServiceCore()
        {
            Task<object> task = this.GetServiceCoreAsync( ApplicationClosingCancellation.Token );

            if ( !task.IsCompleted )
            {
                throw new InvalidOperationException(
                    "Cannot access the service before it has been initialized." );
            }

            // The task is complete, so Result does not block; a faulted or canceled task throws
            // AggregateException here.
            return task.Result;
        }

        /// <summary>
        /// This constructor is used when the portable formatter rebuilds an instance.
        /// </summary>
        protected AsyncImportAttribute( PortableFormatterConstructorContext context ) : base( context ) { }

        /// <summary>
        /// The Serializer attribute on the class selects this type.
        /// </summary>
        public new class Serializer : ImportBaseAttribute.Serializer
        {
            public Serializer() { }

            public override void SerializeObject(
                object obj,
                IArgumentsWriter constructorArguments,
                IArgumentsWriter initializationArguments )
            {
                base.SerializeObject( obj, constructorArguments, initializationArguments );
                AsyncImportAttribute typedObj = (AsyncImportAttribute)obj;
            }

            public override void DeserializeFields( object obj, IArgumentsReader initializationArguments )
            {
                base.DeserializeFields( obj, initializationArguments );
                AsyncImportAttribute typedObj = (AsyncImportAttribute)obj;
            }

            public override object CreateInstance( Type type, IArgumentsReader constructorArguments )
            {
                throw new InvalidOperationException();
            }
        }
    }
}
