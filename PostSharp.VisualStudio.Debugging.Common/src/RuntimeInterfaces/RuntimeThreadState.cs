/*
 * Bundles a thread's app domain with its stack frames and async frames in one value whose
 * properties are set only by the constructor.
 */
using PostSharp.VisualStudio.Debugging.Common.Stack;

namespace PostSharp.VisualStudio.Debugging.Common.RuntimeInterfaces;

public struct RuntimeThreadState
{
    public IRuntimeAppDomain AppDomain { get; }

    public StackFrame[] StackFrames { get; }

    public AsyncFrame[] AsyncFrames { get; }

    public RuntimeThreadState(IRuntimeAppDomain appDomain, StackFrame[] stackFrames, AsyncFrame[] asyncFrames)
    {
        this.AppDomain = appDomain;
        this.StackFrames = stackFrames;
        this.AsyncFrames = asyncFrames;
    }
}
