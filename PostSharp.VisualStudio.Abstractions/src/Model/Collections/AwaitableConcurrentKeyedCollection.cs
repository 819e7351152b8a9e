/*
 * Wraps a concurrent keyed collection so callers can await an item by key until another thread
 * adds it. Each add completes a shared signal task and swaps in a new one; AwaitAsync reads the
 * current signal, looks up the key and awaits the signal if the item is absent, looping until it
 * appears. Once CompleteAdding is called, adds fail and waits for absent keys throw.
 */
#nullable disable
using Microsoft.VisualStudio.Threading;
using PostSharp.Patterns.Contracts;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Abstractions.Model.Collections
{
    /// <summary>
    /// Adds support for awaiting the appearance of an item in a <see cref="ConcurrentKeyedCollection{TKey,TItem}"/>.
    /// </summary>
    public abstract class AwaitableConcurrentKeyedCollection<TKey, TItem> : ICollection<TItem>
        where TItem : class
    {
        /// <summary>
        /// The indexer returns null for an absent key, which AwaitAsync uses as its not-found test.
        /// </summary>
        private readonly Storage _dictionary;
        private bool _isAddingCompleted;

        private sealed class Storage : ConcurrentKeyedCollection<TKey, TItem>
        {
            private readonly AwaitableConcurrentKeyedCollection<TKey, TItem> _parent;

            public Storage( AwaitableConcurrentKeyedCollection<TKey, TItem> parent )
            {
                this._parent = parent;
            }

            /// <summary>
            /// Calls back into the outer class so subclasses define the key only once.
            /// </summary>
            protected override TKey GetKeyForItem( TItem item ) => this._parent.GetKeyForItem( item );
        }

        protected AwaitableConcurrentKeyedCollection()
        {
            this._dictionary = new Storage( this );
        }

        protected abstract TKey GetKeyForItem( TItem item );

        public int Count => this._dictionary.Count;

        public bool IsReadOnly => false;

        /// <summary>
        /// Completed and replaced after each add, so every waiter checks the dictionary again.
        /// </summary>
        private TaskCompletionSource<bool> _itemAddedSignal = new( TaskCreationOptions.RunContinuationsAsynchronously );

        private void SignalItemAdded()
        {
            // Swapping before completing gives later readers the fresh task;
            // RunContinuationsAsynchronously keeps waiter code off the adding thread.
            var signal = Interlocked.Exchange( ref this._itemAddedSignal, new TaskCompletionSource<bool>( TaskCreationOptions.RunContinuationsAsynchronously ) );
            signal.TrySetResult( true );
        }

        private void ThrowWhenAddingCompleted(bool reading)
        {
            if ( this._isAddingCompleted )
            {
                // The flag picks the exception: true gives OperationCanceledException, false gives
                // InvalidOperationException.
                if ( reading )
                {
                    throw new OperationCanceledException( "The collection has completed adding." );
                }
                else
                {
                    throw new InvalidOperationException( "The collection has completed adding." );
                }
            }
        }

        public async ValueTask<TItem> AwaitAsync( TKey key, CancellationToken cancellationToken )
        {
            while ( true )
            {
                // The signal is read before the lookup, so an item added between the lookup and
                // the await still completes this task and no add is missed.
                var signal = Volatile.Read( ref this._itemAddedSignal ).Task;

                var item = this._dictionary[key];

                if ( item != null )
                {
                    return item;
                }

                // After completion no item can arrive, so the wait ends with
                // InvalidOperationException instead of blocking.
                this.ThrowWhenAddingCompleted( false );
                // A cancelled token ends the wait with OperationCanceledException; a completed
                // signal only restarts the loop.
                await signal.WithCancellation( cancellationToken );
            }
        }

        public void Add( TItem item )
        {
            this.ThrowWhenAddingCompleted( false );
            // Throws InvalidOperationException when the key already holds a different item, and
            // then no signal is sent.
            this._dictionary.Add( item );
            this.SignalItemAdded();
        }

        /// <summary>
        /// Gets the item of the given key, or adds the item created by <paramref name="valueFactory"/>
        /// and signals the callers of <see cref="AwaitAsync"/>.
        /// </summary>
        public TItem GetOrAdd( TKey key, Func<TKey, TItem> valueFactory )
        {
            var added = false;
            // The flag is set only inside the factory, so the waiters are signalled only when the
            // factory ran.
            var item = this._dictionary.GetOrAdd( key, k =>
            {
                // Runs only for an absent key, so after completion an existing item is still
                // returned but a new one is refused.
                this.ThrowWhenAddingCompleted( true );
                added = true;
                return valueFactory( k );
            } );

            if ( added )
            {
                this.SignalItemAdded();
            }
            
            return item;
        }

        /// <summary>
        /// The flag is set before the signal, so a waiter woken by it sees completion on its next
        /// check. No add is accepted afterwards.
        /// </summary>
        public void CompleteAdding()
        {
            this._isAddingCompleted = true;
            this.SignalItemAdded();
        }
        
        public TItem GetOrAdd( TItem item )
        {
            // The item is its own factory result, so an existing item under the same key wins and
            // is returned instead.
            return this.GetOrAdd( this.GetKeyForItem( item ), _ => item );
        }

        public void Clear()
        {
            // Neither clearing nor removal signals waiters or resets completion.
            this._dictionary.Clear();
        }

        public bool Contains( TKey key )
        {
            return this._dictionary.Contains( key );
        }

        bool ICollection<TItem>.Contains( TItem item )
        {
            throw new NotSupportedException();
        }

        public void CopyTo( TItem[] array, int arrayIndex )
        {
            this._dictionary.CopyTo( array, arrayIndex );
        }

        public IEnumerator<TItem> GetEnumerator()
        {
            return this._dictionary.GetEnumerator();
        }

        public bool Remove( TItem item )
        {
            return this._dictionary.Remove( item );
        }

        public bool RemoveKey( TKey key )
        {
            return this._dictionary.RemoveKey( key );
        }

        public TItem this[[Required] TKey key] => this._dictionary[key];

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this._dictionary.GetEnumerator();
        }

        public IEnumerable<TItem> TryGetRange( IEnumerable<TKey> keys ) => this._dictionary.TryGetRange( keys );

        public override string ToString()
        {
            return this._dictionary.ToString();
        }
    }
}
