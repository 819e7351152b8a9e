/*
 * Attaches a reflected method and an IL offset to a debugger object as a data item; both are set
 * only at initialization.
 */
using Microsoft.VisualStudio.Debugger;
using PostSharp.VisualStudio.Debugging.Common.Reflection;

namespace PostSharp.VisualStudio.Debugging.Common.RuntimeInterfaces;

public class StepperData : DkmDataItem
{
    public IReflectedMethod? Method { get; init; }

    public int IlOffset { get; init; }
}
