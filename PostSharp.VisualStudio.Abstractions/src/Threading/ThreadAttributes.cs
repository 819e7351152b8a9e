using System;

namespace PostSharp.VisualStudio.Abstractions
{
    /// <summary>
    /// Marks a member that may be called from any thread.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Constructor )]
    public sealed class RequireAnyThreadAttribute : Attribute
    {
    }
}

namespace PostSharp.VisualStudio.Abstractions.Threading
{
    /// <summary>
    /// Marks a member that runs on the IDE's main thread.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Constructor )]
    public sealed class MainThreadAttribute : Attribute
    {
    }
}
