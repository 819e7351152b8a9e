using System.Diagnostics;
using PostSharp.Aspects;

namespace PostSharp.Settings.Profiling
{
    /// <summary>
    /// Aspect that traces how long each call of the target takes.
    /// </summary>
    public class ProfileAttribute : OnMethodBoundaryAspect
    {
        public override void OnEntry( MethodExecutionArgs args ) => args.MethodExecutionTag = Stopwatch.StartNew();

        public override void OnExit( MethodExecutionArgs args )
        {
            if ( args.MethodExecutionTag is Stopwatch stopwatch )
            {
                this.OnMeasured( args, stopwatch.ElapsedMilliseconds );
            }
        }

        protected virtual void OnMeasured( MethodExecutionArgs args, long milliseconds )
            => TraceUtility.TraceInformation( "{0}.{1} took {2} ms.", args.Method?.DeclaringType?.Name ?? "", args.Method?.Name ?? "", milliseconds );
    }

    /// <summary>
    /// Aspect that warns when a call blocks the main thread for longer than <see cref="ThresholdMilliseconds"/>.
    /// </summary>
    public sealed class MainThreadPerformanceMonitorAspect : ProfileAttribute
    {
        public int ThresholdMilliseconds { get; set; } = 100;

        protected override void OnMeasured( MethodExecutionArgs args, long milliseconds )
        {
            if ( milliseconds > this.ThresholdMilliseconds && System.Threading.Thread.CurrentThread.GetApartmentState() == System.Threading.ApartmentState.STA )
            {
                TraceUtility.TraceWarning( "{0}.{1} blocked the main thread for {2} ms.", args.Method?.DeclaringType?.Name ?? "", args.Method?.Name ?? "", milliseconds );
            }
        }
    }
}
