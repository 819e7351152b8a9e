/*
 * Wraps the debugger's CLR runtime instance behind the extension's runtime interface, so module
 * lookups need no debugger types. Get caches one wrapper per runtime instance in a weak table, so
 * repeated calls return the same wrapper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.VisualStudio.Debugger.Clr;
using PostSharp.VisualStudio.Debugging.Common.RuntimeInterfaces;

namespace PostSharp.VisualStudio.Debugging.Common.DkmWrappers
{
    /// <summary>
    /// Whether the code runs in the debugger's component inside the debuggee's monitor or in the IDE.
    /// </summary>
    public enum DkmComponentType
    {
        Unknown,
        Ide,
        Monitor
    }

    public class DkmClrRuntimeInstanceWrapper : IRuntimeInstance
    {
        /// <summary>
        /// The table holds its keys weakly, so a wrapper lives only as long as its runtime
        /// instance; GetValue stores one wrapper per key even when called concurrently.
        /// </summary>
        private static readonly ConditionalWeakTable<DkmClrRuntimeInstance, DkmClrRuntimeInstanceWrapper> _instances = new();

        private DkmClrRuntimeInstanceWrapper( DkmClrRuntimeInstance runtimeInstance )
        {
            this.DkmClrRuntimeInstance = runtimeInstance;
        }

        /// <summary>One wrapper per runtime instance, freed with it.</summary>
        public static IRuntimeInstance Get( DkmClrRuntimeInstance runtimeInstance ) => _instances.GetValue( runtimeInstance, i => new DkmClrRuntimeInstanceWrapper( i ) );

        public DkmClrRuntimeInstance DkmClrRuntimeInstance { get; }

        /// <summary>
        /// Compares only the file part of each module path, case-insensitively, so "PostSharp.dll"
        /// matches a module loaded from any folder; unloaded modules and non-CLR modules are
        /// skipped.
        /// </summary>
        public IEnumerable<IRuntimeModuleInstance> FindModulesByName( string name )
            => this.DkmClrRuntimeInstance.GetModuleInstances()
                .OfType<DkmClrModuleInstance>()
                .Where( m => !m.IsUnloaded && string.Equals( Path.GetFileName( m.Name ), name, StringComparison.OrdinalIgnoreCase ) )
                .Select( DkmClrModuleInstanceWrapper.Get );
    }
}
