using Microsoft.VisualStudio.Debugger;
using PostSharp.VisualStudio.Debugging.Common;
using System;
using System.Collections.Concurrent;

namespace PostSharp.VisualStudio.Debugging.Client
{
    /// <summary>
    /// This class implements a specialized <see cref="ModuleInstanceLoadWatcherBase"/> inside the process.
    /// </summary>
    public class ModuleInstanceLoadWatcher : ModuleInstanceLoadWatcherBase
    {
        /// <summary>
        /// Keyed by DkmProcess.UniqueId and shared by every instance in this AppDomain. Entries are
        /// only ever set to true and never removed, so a missing key and false both mean the main
        /// module has not been seen.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, bool> _processToMainModule = new ConcurrentDictionary<Guid, bool>();

        /// <summary>
        /// Determines whether the main object of a user project has been loaded.
        /// </summary>
        /// <param name="process">The process to test.</param>
        /// <returns>True if the main is loaded, false otherwise.</returns>
        public static bool IsMainModuleLoaded( DkmProcess process )
        {
            bool value;
            // TryGetValue leaves value false when the process is absent, so an unknown process
            // reads as not loaded.
            return _processToMainModule.TryGetValue( process.UniqueId, out value ) && value;
        }

        /// <inheritdoc cref="ModuleInstanceLoadWatcherBase.GetMainModuleLoaded"/>
        protected override bool GetMainModuleLoaded( DkmProcess process )
        {
            bool value;
            return _processToMainModule.TryGetValue( process.UniqueId, out value ) && value;
        }

        /// <inheritdoc cref="ModuleInstanceLoadWatcherBase.SetMainModuleLoaded"/>
        protected override void SetMainModuleLoaded( DkmProcess process )
        {
            // Indexer assignment is idempotent, so repeated load notifications for the same
            // process are harmless.
            _processToMainModule[process.UniqueId] = true;
        }
    }
}
