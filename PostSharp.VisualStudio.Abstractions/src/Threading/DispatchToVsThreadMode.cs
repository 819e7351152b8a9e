namespace PostSharp.VisualStudio.Abstractions.Threading;

/// <summary>
/// How <see cref="DispatchToVsThreadAttribute"/> runs a method on the main thread.
/// </summary>
public enum DispatchToVsThreadMode
{
    /// <summary>Runs inline on the main thread, else dispatches without waiting.</summary>
    Default,

    /// <summary>Blocks the caller until the method has run on the main thread.</summary>
    Synchronous,

    /// <summary>Runs later, at background priority, when the main thread is idle.</summary>
    OnIdle
}
