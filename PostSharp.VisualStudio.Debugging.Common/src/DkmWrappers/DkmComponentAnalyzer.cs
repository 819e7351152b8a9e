using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.Clr;
using PostSharp.VisualStudio.Debugging.Common.RuntimeInterfaces;
using System;
using System.Collections.Concurrent;

namespace PostSharp.VisualStudio.Debugging.Common.DkmWrappers;

/// <summary>
/// Checks whether the current component is the Monitor (service) or the IDE (client) component.
/// </summary>
internal static class DkmComponentAnalyzer
{
    /// <summary>
    /// Keyed by the current component ID, so each component detects its type once and reuses the
    /// answer across all runtime instances.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, DkmComponentType> _componentTypeCache = new();

    public static DkmComponentType GetComponentType(IRuntimeInstance runtimeInstance)
    {
        // The cast only succeeds for DkmClrRuntimeInstanceWrapper; any other IRuntimeInstance
        // implementation throws InvalidCastException.
        var clrRuntimeInstance = ((DkmClrRuntimeInstanceWrapper)runtimeInstance).DkmClrRuntimeInstance;
        // GetOrAdd may run the detector more than once under concurrent first calls; only one
        // result is stored.
        return _componentTypeCache.GetOrAdd(DkmComponentManager.CurrentComponentId, _ => DetectComponentType(clrRuntimeInstance));

        static DkmComponentType DetectComponentType(DkmClrRuntimeInstance clrRuntimeInstance)
        {
            try
            {
                // Try to access any Monitor (release ICorDebug.dll) method. This works in the Monitor component. In the UI component an exception is thrown.
                clrRuntimeInstance.GetCorProcess();
                // Any DkmException code other than E_DBG_ACCESS_DENIED is not caught and
                // propagates, and nothing is cached for it.
                return DkmComponentType.Monitor;
            }
            catch (DkmException postSharpException) when (postSharpException.Code == DkmExceptionCode.E_DBG_ACCESS_DENIED)
            {
                // If we cannot access Monitor API, we must be running in the IDE component process.
                return DkmComponentType.Ide;
            }
        }
    }
}
