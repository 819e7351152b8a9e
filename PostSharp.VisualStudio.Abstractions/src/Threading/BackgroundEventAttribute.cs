/*
 * Intercepts each call to an event's handlers. When the event is raised on a single-threaded
 * apartment thread, each handler is moved to a thread-pool task and the raise does not wait for
 * it. On any other thread the handler runs inline. The aspect holds no state, so its serializer
 * writes and reads nothing and rebuilds it through the private context constructor.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Serialization;
using PostSharp.Settings.ErrorHandling;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Abstractions.Threading;

[AspectRoleDependency( AspectDependencyAction.Order, AspectDependencyPosition.Before, StandardRoles.Threading )]
[AspectRoleDependency( AspectDependencyAction.Order, AspectDependencyPosition.Before, StandardRoles.DataBinding )]
[Serializer( typeof(Serializer) )]
public sealed class BackgroundEventAttribute : EventInterceptionAspect
{
    public BackgroundEventAttribute()
    {
    }

    private BackgroundEventAttribute( PortableFormatterConstructorContext? context )
    {
    }

    public class Serializer : ReferenceTypeSerializer
    {
        public override void SerializeObject( object? obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments )
        {
            // BackgroundEventAttribute is stateless and has no fields
            _ = ( (BackgroundEventAttribute) obj! );
        }

        public override void DeserializeFields( object? obj, IArgumentsReader initializationArguments )
        {
            // BackgroundEventAttribute is stateless and has no fields.
            _ = ( (BackgroundEventAttribute) obj! );
        }

        public override object? CreateInstance( Type type, IArgumentsReader constructorArguments ) => new BackgroundEventAttribute( (PortableFormatterConstructorContext?) null );
    }

    [AdviceOptimization( AdviceOptimizations.ProceedInvokeHandler )]
    public override void OnInvokeHandler( EventInterceptionArgs args )
    {
        // Only raises from STA threads are offloaded. Handlers then run concurrently with the
        // raiser and with each other, in no guaranteed order.
        if ( Thread.CurrentThread.GetApartmentState() == ApartmentState.STA )
        {
            // A copy of all necessary values.
            var capturedInstance = args.Instance;
            // Locals are captured instead of args so the lambda keeps its own references after
            // OnInvokeHandler has returned.
            var capturedEventBinding = args.Binding;
            var capturedHandler = args.Handler;
            var capturedArguments = args.Arguments;

            // Launch a background task.
            Task.Run( () =>
            {
                try
                {
                    capturedEventBinding.InvokeHandler( ref capturedInstance, capturedHandler, capturedArguments );
                }
                catch ( Exception ex )
                {
                    // The task is never awaited, so an exception here could reach no caller; it is
                    // passed to ExceptionHandler instead.
                    ExceptionHandler.OnException( ex );
                }
            } );
        }
        else
        {
            // On a non-STA thread the handler runs synchronously on the raising thread.
            args.ProceedInvokeHandler();
        }
    }
}
