using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Abstractions.DependencyInjection
{
    /// <summary>
    /// Whether a service became the owner of a shared resource, or found it owned already.
    /// </summary>
    public enum OwnershipStatus
    {
        Primary,
        Secondary
    }

    /// <summary>
    /// Held while a service starts as the owner, or not, of a shared resource; disposing it lets the next
    /// service that asks for the same resource go on.
    /// </summary>
    public sealed class OwnershipToken
    {
        private SemaphoreSlim? _lock;

        internal OwnershipToken( SemaphoreSlim @lock ) => this._lock = @lock;

        public ValueTask DisposeAsync()
        {
            Interlocked.Exchange( ref this._lock, null )?.Release();

            return default;
        }
    }

    /// <summary>
    /// What the services of the extension share in the process, such as the ownership of the IDE's events
    /// when several of the extension's packages are loaded.
    /// </summary>
    public sealed class DependencyInjectionContext
    {
        private readonly ConcurrentDictionary<Type, SemaphoreSlim> _locks = new();
        private readonly ConcurrentDictionary<Type, bool> _owned = new();

        public static DependencyInjectionContext Default { get; } = new();

        /// <summary>
        /// Waits until no other service is starting with the same resource; the first service to ask
        /// becomes its primary owner, the later ones are secondary.
        /// </summary>
        public async Task<(OwnershipToken Token, OwnershipStatus Status)> ObtainOwnershipAsync( Type resource, CancellationToken cancellationToken )
        {
            var @lock = this._locks.GetOrAdd( resource, _ => new SemaphoreSlim( 1, 1 ) );
            await @lock.WaitAsync( cancellationToken );

            var status = this._owned.TryAdd( resource, true ) ? OwnershipStatus.Primary : OwnershipStatus.Secondary;

            return ( new OwnershipToken( @lock ), status );
        }
    }
}
