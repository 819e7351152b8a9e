using System.Collections.Generic;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Filters
{
    [Immutable]
    public class BaseTypeFilter : CachableQuickActionFilter
    {
        /// <param name="inherited">Whether a type that derives from one of the base types matches too.</param>
        public BaseTypeFilter( bool inherited, params string[] baseTypes )
        {
            this.Inherited = inherited;
            this._baseTypes = new AdvisableHashSet<string>( baseTypes );
        }

        public override QuickActionFilterKind Kind => QuickActionFilterKind.BaseType;

        public ISet<string> BaseTypes => this._baseTypes;

        public bool Inherited { get; }

        /// <summary>
        /// Equality and hashing let cached results be reused for filters that are equal.
        /// </summary>
        public override bool Equals( IQuickActionFilter? other )
        {
            if ( !base.Equals( other ) )
            {
                return false;
            }

            if ( other is not BaseTypeFilter baseTypeFilter )
            {
                return false;
            }

            if ( this.Inherited != baseTypeFilter.Inherited )
            {
                return false;
            }

            // Order does not matter here: {"A","B"} equals {"B","A"}.
            return this.BaseTypes.SetEquals( baseTypeFilter.BaseTypes );
        }

        protected override int CalculateHashCode()
        {
            // The arithmetic is meant to wrap on overflow instead of throwing.
            unchecked
            {
                // Starting from 17 and multiplying by 23 mixes the inherited hash and the Inherited
                // flag into one value; base type names are summed so their order does not matter.
                int hash = 17;
                hash = hash * 23 + base.CalculateHashCode();
                hash = hash * 23 + this.Inherited.GetHashCode();

                foreach ( string baseType in this.BaseTypes )
                {
                    hash = hash + baseType.GetHashCode();
                }

                return hash;
            }
        }

        [Child]
        private AdvisableHashSet<string> _baseTypes;
    }
}
