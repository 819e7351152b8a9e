using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.SollaRen.View.SuggestedActions
{
    /// <summary>
    /// Adds nothing to the base class; it gives the shared behaviour a concrete type.
    /// </summary>
    [Immutable]
    internal sealed class ActionInstancesViewModelProvider : ActionInstancesViewModelProviderBase
    {
    }
}
