using PostSharp.VisualStudio.Abstractions.Options;

namespace PostSharp.VisualStudio.Debugging.Client;

/// <summary>
/// A snapshot of the options that the debugger services read, taken when the options change so that the
/// engine's calls read them without going to the options store.
/// </summary>
internal sealed class CachedDebuggerOptions
{
    public CachedDebuggerOptions( IAdvancedOptions advancedOptions, IDebuggerOptions debuggerOptions )
    {
        this.FilterCallStack = debuggerOptions.FilterCallStack;
        this.StepOverAspects = debuggerOptions.StepOverAspects;
        this.DebuggerExtensionsDisabled = debuggerOptions.DebuggerExtensionsDisabled;
        this.AllowDebuggedProcessInterop = debuggerOptions.AllowDebuggedProcessInterop;
        this.DebuggerTraceWindow = advancedOptions.DebuggerLogEnabled;
    }

    public bool FilterCallStack { get; }

    public bool StepOverAspects { get; }

    public bool DebuggerExtensionsDisabled { get; }

    public bool AllowDebuggedProcessInterop { get; }

    /// <summary>Whether the debuggee-side component writes its trace to the debugger's output pane.</summary>
    public bool DebuggerTraceWindow { get; }
}
