/*
 * Describes one type definition of a module, identified by its metadata token, with its full name
 * read once at construction. Declaring type, base type, methods and fields are looked up through
 * the module's IMetadataImport on each request, and the COM reference is released afterwards.
 * Results come back through the module's token caches, so the same token yields the same object.
 * Field lookup walks up the base-type chain within the module.
 */
using System.Runtime.InteropServices;

namespace PostSharp.VisualStudio.Debugging.Common.Reflection
{
    internal class ReflectedType : IReflectedType
    {
        private readonly ReflectedModule _module;
        private readonly int _token;
        private readonly string _name;

        public IReflectedModule DeclaringModule
        {
            get { return _module; }
        }


        public IReflectedType DeclaringType
        {
            // This value is not cached here: each access queries metadata again, though the
            // returned object comes from the module cache.
            get { return GetDeclaringType( this ); }
        }

        public IReflectedType BaseType
        {
            get { return GetBaseType( this ); }
        }

        public ReflectedType( ReflectedModule module, int token )
        {
            _module = module;
            _token = token;

            IMetadataImport metadataImport = null;
            try
            {
                // The name is resolved by MetadataImportHelpers.GetTypeFullName, and the interface
                // is released in the finally block even if that call throws.
                metadataImport = DeclaringModule.GetMetadataImport();
                string name;
                MetadataImportHelpers.GetTypeFullName( metadataImport, Token, out name );
                _name = name;
            }
            finally
            {
                if( metadataImport != null && Marshal.IsComObject( metadataImport ) )
                {
                    Marshal.ReleaseComObject( metadataImport );
                }
            }
        }

        public int Token
        {
            get { return _token; }
        }

        /// <summary>
        /// Unlike FindField, this searches only this type and does not look in base types.
        /// </summary>
        public IReflectedMethod FindMethod( string methodName )
        {
            IMetadataImport metadataImport = null;
            try
            {
                metadataImport = DeclaringModule.GetMetadataImport();
                if( metadataImport == null )
                {
                    return null;
                }

                int[] tokens;
                if (!MetadataImportHelpers.GetMethodTokensByName(metadataImport, this.Token, methodName, out tokens))
                {
                    return null;
                }
                
                // A name that matches no method or several methods, as with overloads, gives null
                // instead of choosing one.
                if( tokens.Length != 1 )
                {
                    return null;
                }

                var methodToken = tokens[0];
                return DeclaringModule.GetMethodDef( methodToken );
            }
            finally
            {
                if( metadataImport != null && Marshal.IsComObject( metadataImport ) )
                {
                    Marshal.ReleaseComObject( metadataImport );
                }
            }
        }

        public string Name
        {
            get { return _name; }
        }

        /// <summary>
        /// Returns the first match going up the chain, so a field in a derived type hides a base
        /// field of the same name.
        /// </summary>
        public IReflectedField FindField(string name)
        {
            IMetadataImport metadataImport = null;
            try
            {
                metadataImport = DeclaringModule.GetMetadataImport();
                if (metadataImport == null)
                {
                    return null;
                }

                int fieldToken;
                // The recursion ends with null once BaseType is null. That includes bases defined
                // in other modules, because GetBaseType follows only TypeDef tokens.
                if( !MetadataImportHelpers.GetFieldByName( metadataImport, Token, name, out fieldToken ) )
                {
                    // if the type doesn't hold the field, look for it in the base class
                    return BaseType?.FindField( name );
                }

                return DeclaringModule.GetFieldDef( fieldToken );
            }
            finally
            {
                if (metadataImport != null && Marshal.IsComObject(metadataImport))
                {
                    Marshal.ReleaseComObject(metadataImport);
                }
            }
        }


        /// <summary>
        /// Gives the enclosing type of a nested type, or null when metadata is unavailable or the
        /// helper reports no parent.
        /// </summary>
        private static IReflectedType GetDeclaringType( ReflectedType type )
        {
            IMetadataImport metadataImport = null;
            try
            {
                metadataImport = type.DeclaringModule.GetMetadataImport();
                if (metadataImport == null)
                {
                    return null;
                }

                int parentTypeToken;
      
                if( ! MetadataImportHelpers.GetNestedMemberParentTypeToken(metadataImport, type.Token, out parentTypeToken ) )
                {
                    return null;
                }

                return type.DeclaringModule.GetTypeDef( parentTypeToken );
            }
            finally
            {
                if (metadataImport != null && Marshal.IsComObject(metadataImport))
                {
                    Marshal.ReleaseComObject(metadataImport);
                }
            }
        }

        private static IReflectedType GetBaseType( ReflectedType type )
        {
            IMetadataImport metadataImport = null;
            try
            {
                metadataImport = type.DeclaringModule.GetMetadataImport();
                if( metadataImport == null )
                {
                    return null;
                }

                int parentTypeToken;
                if( !MetadataImportHelpers.GetBaseTypeToken( metadataImport, type.Token, out parentTypeToken ) )
                {
                    return null;
                }

                // A base given as a TypeDef token lives in this module and is wrapped. Other token
                // kinds give null, such as a TypeRef from a user module to System.Exception in
                // another assembly.
                return MetadataTokenHelper.IsTypeDef( parentTypeToken ) ? type.DeclaringModule.GetTypeDef( parentTypeToken ) : null;

            }
            finally
            {
                if( metadataImport != null && Marshal.IsComObject( metadataImport ) )
                {
                    Marshal.ReleaseComObject( metadataImport );
                }
            }
        }


        
        public override string ToString()
        {
            // The token is printed in lowercase hex without a prefix, so 0x02000005 shows as
            // Token=2000005.
            return $"[Name=\"{Name}\"; Module=\"{_module.Name}\"; Token={_token:x}]";
        }

    }
}
