/*
 * Stores a visibility setting for each quick action, keyed by the action's Id, in a
 * VisibilityManager store. The store is created asynchronously under the name QuickInfoVisibility.
 * Values are kept in the store as enum name strings and parsed back when read. Parsed values are
 * kept in an in-memory concurrent cache so later reads skip the store. InitializeAsync must finish
 * before GetVisibility or SetVisibility is called, because both use the store field it assigns.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction
{
    [ReaderWriterSynchronized]
    [OwnExport( typeof(IQuickActionVisibilityManager) )]
    internal class QuickActionVisibilityManager : AsyncInitializedObject, IQuickActionVisibilityManager
    {
        [Child]
        private VisibilityManager _visibilityManager;
        [Reference]
        private readonly ConcurrentDictionary<IQuickAction, QuickActionVisibility> _cache = new ConcurrentDictionary<IQuickAction, QuickActionVisibility>();

        protected override async Task InitializeAsync( CancellationToken cancellationToken )
        {
            this._visibilityManager =
                await VisibilityManager
                    .CreateAsync( "QuickInfoVisibility", cancellationToken )
                    .ConfigureAwait( false );
        }

        private void CacheVisibility( IQuickAction quickAction, QuickActionVisibility visibility )
        {
            this._cache[ quickAction ] = visibility;
        }

        private bool TryGetCachedVisibility( IQuickAction quickAction, out QuickActionVisibility visibility )
        {
            return this._cache.TryGetValue( quickAction, out visibility );
        }

        private bool TryParse( string value, out QuickActionVisibility visibility )
        {
            visibility = QuickActionVisibility.Default;

            // On failure, visibility may hold whatever Enum.TryParse leaves in it. Callers ignore
            // it and use the action's default instead.
            if ( value == null || !Enum.TryParse( value, out visibility ) )
            {
                return false;
            }

            return true;
        }

        #region Implementation of IQuickActionVisibilityManager
        
        /// <summary>
        /// Lookup order is cache, then store, then the action's DefaultVisibility. A missing or
        /// unparsable stored value is not cached, so each such call reads the store again.
        /// </summary>
        public QuickActionVisibility GetVisibility( IQuickAction quickAction )
        {
            if ( this.TryGetCachedVisibility( quickAction, out var visibility ) )
            {
                return visibility;
            }

            var value = this._visibilityManager.GetVisibility( quickAction.Id );

            if ( string.IsNullOrEmpty( value ) )
            {
                return quickAction.DefaultVisibility;
            }

            if ( !this.TryParse( value, out visibility ) )
            {
                return quickAction.DefaultVisibility;
            }
            
            this.CacheVisibility( quickAction, visibility );

            return visibility;
        }

        public void SetVisibility( IQuickAction quickAction, QuickActionVisibility visibility )
        {
            // Updates the cache first, so GetVisibility returns the new value at once. It then
            // writes the enum name, which TryParse can read back.
            this.CacheVisibility( quickAction, visibility );
            this._visibilityManager.SetVisibility( quickAction.Id, visibility.ToString() );
        }

        /// <summary>
        /// Always false; no code here ever changes it.
        /// </summary>
        public bool IsReadOnly { get; } = false;

        #endregion
    }
}
