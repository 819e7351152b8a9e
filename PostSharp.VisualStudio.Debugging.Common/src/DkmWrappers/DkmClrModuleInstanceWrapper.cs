/*
 * Wraps a debugger CLR module instance behind IRuntimeModuleInstance, keeping one wrapper per
 * module in a weak table. Every property reads the wrapped module at the moment of access, and the
 * runtime instance and app domain come back through their own wrapper lookups.
 */
using System.Runtime.CompilerServices;
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.Clr;
using PostSharp.VisualStudio.Debugging.Common.RuntimeInterfaces;

namespace PostSharp.VisualStudio.Debugging.Common.DkmWrappers
{
    public class DkmClrModuleInstanceWrapper : IRuntimeModuleInstance
    {
        private static readonly ConditionalWeakTable<DkmClrModuleInstance, DkmClrModuleInstanceWrapper> _instances =
            new ConditionalWeakTable<DkmClrModuleInstance, DkmClrModuleInstanceWrapper>();

        /// <summary>
        /// The constructor is private, so this is the only way to obtain a wrapper; a null module
        /// makes the table's lookup throw ArgumentNullException.
        /// </summary>
        public static IRuntimeModuleInstance Get( DkmClrModuleInstance moduleInstance )
        {
            return _instances.GetValue( moduleInstance, i => new DkmClrModuleInstanceWrapper( i ) );
        }

        public bool IsUnloaded => DkmModuleInstance.IsUnloaded;

        public DkmClrModuleInstance DkmModuleInstance { get; }

        public IRuntimeInstance RuntimeInstance => DkmClrRuntimeInstanceWrapper.Get( DkmModuleInstance.RuntimeInstance );

        public IRuntimeAppDomain AppDomain => DkmClrAppDomainWrapper.Get( DkmModuleInstance.AppDomain );

        public string Name => DkmModuleInstance.Name;

        private DkmClrModuleInstanceWrapper( DkmClrModuleInstance runtimeInstance )
        {
            this.DkmModuleInstance = runtimeInstance;
        }
    }
}
