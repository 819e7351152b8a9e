/*
 * An exception aspect that makes an OperationCanceledException thrown by the target method end the
 * call normally, and passes every other exception to the base handling. The ordering attributes
 * place it before the exception-handler and VS-thread-dispatch aspects.
 */
using System;
using PostSharp.Aspects;
using PostSharp.Aspects.Dependencies;
using PostSharp.Serialization;
using PostSharp.Settings.ErrorHandling;
using PostSharp.VisualStudio.Abstractions.Threading;

namespace PostSharp.VisualStudio.Metalama.Diagnostics;

[AspectTypeDependency( AspectDependencyAction.Order, AspectDependencyPosition.Before, typeof(ExceptionHandlerAttribute) )]
[AspectTypeDependency(
    AspectDependencyAction.Order,
    AspectDependencyPosition.Before,
    typeof(DispatchToVsThreadAttribute) )]
[PSerializable]
public class SwallowCancellationsAttribute : OnExceptionAspect
{
    public override void OnException( MethodExecutionArgs args )
    {
        // Derived types such as TaskCanceledException also match here, so they are swallowed in
        // the same way.
        if ( args.Exception is OperationCanceledException )
        {
            // Continue drops the exception, so the caller sees the method return instead of being
            // cancelled.
            args.FlowBehavior = FlowBehavior.Continue;

            return;
        }

        base.OnException( args );
    }
}
