using System.Collections.Generic;

namespace PostSharp.VisualStudio.Debugging.Common.RuntimeInterfaces
{
    /// <summary>A runtime instance (CLR) of the debuggee, as the debugger sees it.</summary>
    public interface IRuntimeInstance
    {
        /// <summary>The loaded modules whose file name is the given one.</summary>
        IEnumerable<IRuntimeModuleInstance> FindModulesByName( string name );
    }

    public interface IRuntimeModuleInstance
    {
        bool IsUnloaded { get; }

        IRuntimeInstance RuntimeInstance { get; }

        IRuntimeAppDomain? AppDomain { get; }

        string Name { get; }
    }

    public interface IRuntimeAppDomain
    {
    }

    public interface IRuntimeProcess
    {
        bool IsJustMyCodeEnabled { get; }
    }
}
