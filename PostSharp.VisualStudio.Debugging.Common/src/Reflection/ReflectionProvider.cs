/*
 * Keeps, for one runtime instance, a ReflectedModule per module instance, and remembers the core
 * library and PostSharp modules once found. Those two lookups scan the runtime's modules by file
 * name. A miss is not remembered, so the search repeats on each call until the module is loaded.
 */
using System.Collections.Concurrent;
using System.Linq;
using PostSharp.VisualStudio.Debugging.Common.RuntimeInterfaces;

namespace PostSharp.VisualStudio.Debugging.Common.Reflection
{
    internal class ReflectionProvider : IReflectionProvider
    {
        public ReflectionProvider( IRuntimeInstance runtimeInstance )
        {
            _modules = new ConcurrentDictionary<IRuntimeModuleInstance, ReflectedModule>();
            RuntimeInstance = runtimeInstance;
        }

        public IRuntimeInstance RuntimeInstance { get; }

        public IReflectedModule GetModule( IRuntimeModuleInstance runtimeModule )
        {
            // Entries are keyed by the module instance object, so one wrapper from
            // DkmClrModuleInstanceWrapper.Get maps to one ReflectedModule.
            return _modules.GetOrAdd( runtimeModule, m => new ReflectedModule( this, m ) );
        }

        public IReflectedModule GetCoreModule()
        {
            if( _coreModule != null )
            {
                return _coreModule;
            }

            // Tries System.Private.CoreLib.dll, the .NET Core core library, before mscorlib.dll,
            // the .NET Framework one; only the first match by name is used.
            var coreModuleInstance = RuntimeInstance.FindModulesByName( "System.Private.CoreLib.dll" ).FirstOrDefault() ??
                                 RuntimeInstance.FindModulesByName( "mscorlib.dll" ).FirstOrDefault();
            if( coreModuleInstance == null )
            {
                return null;
            }
            
            var coreModule = this.GetModule( coreModuleInstance );

            // Threads racing here all get the same object from GetModule, so this unlocked
            // volatile write always stores one value.
            _coreModule = coreModule;
            return coreModule;
        }

        public IReflectedModule GetPostSharpModule()
        {
            if (_postsharpModule != null)
            {
                return _postsharpModule;
            }

            var postsharpModuleInstance = RuntimeInstance.FindModulesByName("PostSharp.dll").FirstOrDefault();
            if (postsharpModuleInstance == null)
            {
                return null;
            }

            var psmodule = this.GetModule(postsharpModuleInstance);

            _postsharpModule = psmodule;
            return _postsharpModule;
        }

        private readonly ConcurrentDictionary<IRuntimeModuleInstance, ReflectedModule> _modules;

        private volatile IReflectedModule _coreModule;
        private volatile IReflectedModule _postsharpModule;
    }

}
