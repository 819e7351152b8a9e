/*
 * Wraps a DkmProcess as an IRuntimeProcess and reads the Just My Code setting from the process's
 * engine settings.
 */
using Microsoft.VisualStudio.Debugger;
using PostSharp.VisualStudio.Debugging.Common.RuntimeInterfaces;
using System.Runtime.CompilerServices;

namespace PostSharp.VisualStudio.Debugging.Common.DkmWrappers;

internal class DkmProcessWrapper : IRuntimeProcess
{
    private static readonly ConditionalWeakTable<DkmProcess, DkmProcessWrapper> _instances = new();

    /// <summary>
    /// GetValue creates one wrapper per process and returns that cached wrapper on later calls; the
    /// weak keys let it be collected along with its process.
    /// </summary>
    public static IRuntimeProcess Get(DkmProcess process) => _instances.GetValue(process, i => new DkmProcessWrapper(i));

    public DkmProcess DkmProcess { get; }
    public bool IsJustMyCodeEnabled => DkmProcess.EngineSettings.IsJustMyCodeEnabled;

    public DkmProcessWrapper(DkmProcess process)
    {
        this.DkmProcess = process;
    }
}
