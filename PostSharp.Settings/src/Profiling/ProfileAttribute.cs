using System;
using System.Diagnostics;
using System.Threading;
using PostSharp.Aspects;

namespace PostSharp.Settings.Profiling
{
    /// <summary>
    /// Aspect that traces how long each call of the target takes.
    /// </summary>
    public class ProfileAttribute : OnMethodBoundaryAspect
    {
        /// <summary>The calls measured so far, by operation.</summary>
        public static ProfilingData CollectedData { get; } = new();

        public override void OnEntry( MethodExecutionArgs args ) => args.MethodExecutionTag = Stopwatch.StartNew();

        public override void OnExit( MethodExecutionArgs args )
        {
            if ( args.MethodExecutionTag is Stopwatch stopwatch )
            {
                this.OnMeasured( $"{args.Method?.DeclaringType?.Name}.{args.Method?.Name}", stopwatch.ElapsedMilliseconds );
            }
        }

        protected virtual void OnMeasured( string operation, long milliseconds ) => CollectedData.Add( operation, milliseconds );
    }

    /// <summary>
    /// Counts and total durations of measured operations.
    /// </summary>
    public sealed class ProfilingData
    {
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (int Count, long Milliseconds)> _data = new();

        public void Add( string operation, long milliseconds )
            => this._data.AddOrUpdate( operation, ( 1, milliseconds ), ( _, d ) => ( d.Count + 1, d.Milliseconds + milliseconds ) );

        public void Clear() => this._data.Clear();

        public override string ToString()
            => string.Join( Environment.NewLine, System.Linq.Enumerable.Select( this._data, d => $"{d.Key}: {d.Value.Count} calls, {d.Value.Milliseconds} ms" ) );
    }

    /// <summary>
    /// Warns when an operation blocks the main (UI) thread for longer than <see cref="ThresholdMilliseconds"/>.
    /// </summary>
    public static class MainThreadPerformanceMonitor
    {
        public static int ThresholdMilliseconds { get; set; } = 100;

        /// <summary>Measures the operation until the returned object is disposed.</summary>
        public static IDisposable Enter( string operation ) => new Scope( operation );

        internal static void Report( string operation, long milliseconds )
        {
            if ( milliseconds > ThresholdMilliseconds && Thread.CurrentThread.GetApartmentState() == ApartmentState.STA )
            {
                TraceUtility.TraceWarning( "{0} blocked the main thread for {1} ms.", operation, milliseconds );
            }
        }

        private sealed class Scope : IDisposable
        {
            private readonly string _operation;
            private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

            public Scope( string operation ) => this._operation = operation;

            public void Dispose() => Report( this._operation, this._stopwatch.ElapsedMilliseconds );
        }
    }

    /// <summary>
    /// Aspect that warns when a call blocks the main thread for too long.
    /// </summary>
    public class MainThreadPerformanceMonitorAttribute : ProfileAttribute
    {
        protected override void OnMeasured( string operation, long milliseconds ) => MainThreadPerformanceMonitor.Report( operation, milliseconds );
    }

    /// <summary>
    /// The same aspect as <see cref="MainThreadPerformanceMonitorAttribute"/>, under the name other callers use.
    /// </summary>
    public sealed class MainThreadPerformanceMonitorAspect : MainThreadPerformanceMonitorAttribute
    {
    }

    /// <summary>
    /// Marks code that the thread monitoring of the profiling aspects leaves alone.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Constructor )]
    public sealed class NoThreadMonitoringAttribute : Attribute
    {
    }
}
