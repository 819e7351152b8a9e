/*
 * Serializable map from each contract type to its implementation types in registration order.
 * RegisterService creates a list on first use, and AddAll merges another catalogue by
 * re-registering each of its pairs.
 */
using System;
using System.Collections.Generic;
using PostSharp.Serialization;

namespace PostSharp.VisualStudio.Abstractions.DependencyInjection
{
    [PSerializable]
    internal class OwnServiceCatalogue
    {
        private Dictionary<Type, List<Type>> _catalogue = new Dictionary<Type, List<Type>>();
        
        public void RegisterService( Type contractType, Type implementationType )
        {
            if ( !this._catalogue.TryGetValue( contractType, out var list ) )
            {
                
                list = new List<Type>();
                this._catalogue[contractType] = list;
            }

            // Duplicates are kept: registering the same pair twice lists the implementation twice,
            // and AddAll does the same for pairs both catalogues hold.
            list.Add( implementationType );
        }

        public void AddAll(OwnServiceCatalogue other)
        {
            foreach ( var entry in other._catalogue )
            {
                foreach ( var type in entry.Value )
                {
                    this.RegisterService( entry.Key, type );
                }
            }
        }

        public bool TryGetValue(
            Type key,
            out List<Type>? value ) => this._catalogue.TryGetValue( key, out value );
    }
}
