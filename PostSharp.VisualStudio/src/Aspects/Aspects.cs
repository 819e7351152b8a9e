using PostSharp.Aspects;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.Aspects
{
    /// <summary>
    /// Aspect that warns when a call blocks the main thread for too long, as the settings library's profiling
    /// measures it.
    /// </summary>
    public sealed class MainThreadPerformanceMonitorAttribute : PostSharp.Settings.Profiling.MainThreadPerformanceMonitorAttribute
    {
    }

    /// <summary>
    /// Aspect that traces the exceptions of the target and lets them go on.
    /// </summary>
    public sealed class LogExceptionAttribute : OnExceptionAspect
    {
        /// <summary>Whether the aspect also applies to the state machine of an async target.</summary>
        public bool ApplyToStateMachine { get; set; } = true;

        public override void OnException( MethodExecutionArgs args )
        {
            TraceUtility.TraceError( "Exception in {0}: {1}", args.Method, args.Exception );
        }
    }

    /// <summary>
    /// Aspect that runs an asynchronous method of a view in the host's main thread context, so that it can touch
    /// the view after its awaits.
    /// </summary>
    public sealed class HostAttribute : MethodInterceptionAspect
    {
    }
}
