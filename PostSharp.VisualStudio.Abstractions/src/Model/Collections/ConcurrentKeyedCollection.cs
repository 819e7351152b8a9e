#nullable disable

using PostSharp.Patterns.Contracts;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace PostSharp.VisualStudio.Abstractions.Model.Collections
{
    /// <summary>
    /// A key-value collection thread-safe for parallel adding and reading.
    /// Equivalent to a <see cref="ConcurrentDictionary{TKey,TItem}"/>, but provides
    /// an implementation of <see cref="ICollection{TItem}"/> when the key is derived from the value.
    /// </summary>
    public abstract class ConcurrentKeyedCollection<TKey, TItem> : ICollection<TItem>
    {
        private readonly ConcurrentDictionary<TKey, TItem> _dictionary = new();

        protected abstract TKey GetKeyForItem( TItem item );

        public int Count => this._dictionary.Count;

        public bool IsReadOnly => false;

        public void Add( TItem item )
        {
            var addedValue = this.GetOrAdd( item );

            // When the key is already taken, GetOrAdd returns the stored item. An unequal result
            // means Add throws instead of replacing it.
            if ( !EqualityComparer<TItem>.Default.Equals( item, addedValue ) )
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Overwrites any item under the same key, unlike Add.
        /// </summary>
        public void Set( TItem item )
        {
            this._dictionary[this.GetKeyForItem( item )] = item;
        }

        /// <summary>
        /// Gets or add an item in the collection. If the key is absent, the item is created by <paramref name="valueFactory"/>.
        /// </summary>
        /// <param name="key">Item key.</param>
        /// <param name="valueFactory">Item factory.</param>
        public TItem GetOrAdd( TKey key, Func<TKey, TItem> valueFactory )
        {
            return this._dictionary.GetOrAdd( key, valueFactory );
        }

        public TItem GetOrAdd( TKey key, TItem item )
        {
            return this._dictionary.GetOrAdd( key, item );
        }

        public TItem GetOrAdd( TItem item )
        {
            return this._dictionary.GetOrAdd( this.GetKeyForItem( item ), item );
        }

        public void Clear()
        {
            this._dictionary.Clear();
        }

        public bool Contains( TKey key )
        {
            return this._dictionary.ContainsKey( key );
        }

        /// <summary>
        /// Membership is by key only, through Contains(TKey).
        /// </summary>
        bool ICollection<TItem>.Contains( TItem item )
        {
            throw new NotSupportedException();
        }

        public void CopyTo( TItem[] array, int arrayIndex )
        {
            this._dictionary.Values.CopyTo( array, arrayIndex );
        }

        public IEnumerator<TItem> GetEnumerator()
        {
            return this._dictionary.Values.GetEnumerator();
        }

        public bool Remove( TItem item )
        {
            // Drops whatever item holds this item's key, even a different one.
            return this.RemoveKey( this.GetKeyForItem( item ) );
        }

        public bool RemoveValue( TItem item )
        {
            // Removes only when the item stored under the key equals the given one. A different
            // item under the same key stays.
            return ((ICollection<KeyValuePair<TKey, TItem>>) this._dictionary).Remove( new KeyValuePair<TKey, TItem>( this.GetKeyForItem( item ), item ) );
        }

        public bool RemoveKey( TKey key )
        {
            return this._dictionary.TryRemove( key, out _ );
        }

        /// <summary>
        /// An absent key yields default (null for reference types) instead of throwing. TryGetRange
        /// relies on this to skip absent keys.
        /// </summary>
        public TItem this[[Required] TKey key] => this._dictionary.TryGetValue( key, out var item ) ? item : default!;

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this._dictionary.Values.GetEnumerator();
        }

        /// <summary>
        ///  Gets the items of the given keys, skipping the keys that are absent.
        /// </summary>
        public IEnumerable<TItem> TryGetRange( IEnumerable<TKey> keys ) => keys.Select( k => this[k] ).Where( i => i != null );

        public override string ToString()
        {
            // Braces are doubled to escape them, giving for example "{Storage Count=3}".
            return $"{{{this.GetType().Name} Count={this.Count}}}";
        }
    }
}
