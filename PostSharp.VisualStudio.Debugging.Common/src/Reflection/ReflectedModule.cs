/*
 * Represents one loaded module for metadata lookups, reading it through the debugger's
 * IMetadataImport COM interface and caching one ReflectedType, ReflectedField and ReflectedMethod
 * per metadata token. Lookups obtain the interface on each call and release it in a finally block,
 * so this class keeps no interface reference between calls. The provider that created the module
 * supplies the runtime instance.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using PostSharp.VisualStudio.Debugging.Common.DkmWrappers;
using PostSharp.VisualStudio.Debugging.Common.RuntimeInterfaces;

namespace PostSharp.VisualStudio.Debugging.Common.Reflection
{
    internal class ReflectedModule : IReflectedModule
    {
        private readonly IReflectionProvider _reflectionProvider;
        /// <summary>
        /// These are token-keyed caches. GetOrAdd may run a factory more than once under concurrent
        /// calls, but only one result is stored and returned to every caller.
        /// </summary>
        private readonly ConcurrentDictionary<int, ReflectedType> _types;
        private readonly ConcurrentDictionary<int, ReflectedField> _fields;
        private readonly ConcurrentDictionary<int, ReflectedMethod> _methods;

        public ReflectedModule( IReflectionProvider reflectionProvider, IRuntimeModuleInstance moduleInstance )
        {
            _reflectionProvider = reflectionProvider;
            _types = new ConcurrentDictionary<int, ReflectedType>();
            _fields = new ConcurrentDictionary<int, ReflectedField>();
            _methods = new ConcurrentDictionary<int, ReflectedMethod>();
            RuntimeModuleInstance = moduleInstance;
        }

        public IRuntimeModuleInstance RuntimeModuleInstance { get; }

        public IRuntimeInstance RuntimeInstance
        {
            get { return _reflectionProvider.RuntimeInstance; }
        }

        public string Name
        {
            get { return RuntimeModuleInstance.Name; }
        }

        public IReflectedType FindTypeDef( string fullName )
        {
            IMetadataImport metadataImport = null;
            try
            {
                metadataImport = GetMetadataImport();
                if (metadataImport == null)
                {
                    return null;
                }
                
                // Nested types are written with '+'. For "Ns.Outer+Inner", Outer is found at top
                // level with enclosing token 0, then Inner is looked up inside Outer's token, and
                // the last token found is the result.
                var pathToType = fullName.Split('+');
                uint outType = 0;
                foreach (var subTypeName in pathToType)
                {
                    // A segment that is not found means there is no such type.
                    if (metadataImport.FindTypeDefByName(subTypeName, outType, out outType) != 0)
                    {
                        return null;
                    }
                }        
                // The found token goes through GetTypeDef, so the caller gets the cached instance
                // for it.
                return GetTypeDef((int)outType);
            }
            finally
            {
                if( metadataImport != null && Marshal.IsComObject( metadataImport ) )
                {
                    Marshal.ReleaseComObject( metadataImport );
                }
            }
        }

        public IMetadataImport GetMetadataImport()
        {
            // The cast requires the module instance to be a DkmClrModuleInstanceWrapper; any other
            // IRuntimeModuleInstance throws InvalidCastException. Callers release the returned
            // interface themselves.
            return (IMetadataImport) ((DkmClrModuleInstanceWrapper) RuntimeModuleInstance).DkmModuleInstance.GetMetaDataImport();
        }

        public IReflectedType GetTypeDef( int token )
        {
            return _types.GetOrAdd( token, GetTypeDefCore );
        }

        private ReflectedType GetTypeDefCore( int token )
        {
            return new ReflectedType( this, token );
        }
        
        public IReflectedField GetFieldDef( int token )
        {
            return _fields.GetOrAdd( token, GetFieldDefCore );
        }

        private ReflectedField GetFieldDefCore( int token )
        {
            return new ReflectedField( this, token );
        }
        
        public IReflectedMethod GetMethodDef( int token )
        {
            return _methods.GetOrAdd( token, GetMethodDefCore );
        }

        private ReflectedMethod GetMethodDefCore( int token )
        {
            // A null result is stored in _methods like any other value, so later calls for this
            // token also get null.
            if( RuntimeModuleInstance.IsUnloaded )
            {
                // because of weird characteristics of COM interop in .NET Framework, accessing unloaded DKM module may cause an RPC fault exception.
                return null;
            }

            return new ReflectedMethod( this, token );
        }

        public override string ToString()
        {
            return this.Name ?? "";
        }
    }
}
