using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace PostSharp.VisualStudio.Abstractions.Utils
{
    /// <summary>
    /// Provides an awaiter that removes the <see cref="SynchronizationContext.Current"/> synchronization context,
    /// so that the continuation runs without a synchronization context when awaited from a non-null
    /// synchronization context.
    /// </summary>
    public struct SynchronizationContextRemover : INotifyCompletion
    {
        public static SynchronizationContextRemover Instance => default(SynchronizationContextRemover);

        /// <summary>
        /// With no context to remove, await continues inline on the current thread.
        /// </summary>
        public bool IsCompleted => SynchronizationContext.Current == null;

        /// <summary>
        /// Runs the continuation synchronously with the context cleared, then restores the previous
        /// context even if the continuation throws.
        /// </summary>
        public void OnCompleted(Action continuation)
        {
            var previousContext = SynchronizationContext.Current;
            try
            {
                SynchronizationContext.SetSynchronizationContext(null);
                continuation();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previousContext);
            }
        }

        public SynchronizationContextRemover GetAwaiter()
        {
            // Returning itself lets callers write await SynchronizationContextRemover.Instance.
            return this;
        }

        public void GetResult()
        {
        }
    }
}
