/*
 * Provides a disposable scope whose disposal calls ExceptionTracker.CloseScope, and an aggregate
 * exception that reports every inner stack trace.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PostSharp.VisualStudio.Debugging.Common.ExceptionTracking
{
    public sealed class ExceptionTrackingScope : IDisposable
    {
        public void Dispose()
        {
            ExceptionTracker.CloseScope();
        }
    }

    public class TrackedAggregateException : AggregateException
    {
        public TrackedAggregateException( IEnumerable<Exception> aggregates )
            : base( aggregates ) { }

        /// <summary>
        /// Inner traces are joined in order, with a "-- AND --" line between each pair.
        /// </summary>
        public override string StackTrace => string.Join( "\n-- AND --\n", this.InnerExceptions.Select( x => x.StackTrace ) );
    }
}
