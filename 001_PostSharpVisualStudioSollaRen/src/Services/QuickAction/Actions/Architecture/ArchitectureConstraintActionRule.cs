using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Architecture
{
    /// <summary>
    /// Base for rules that offer architecture constraints as custom attributes.
    /// </summary>
    [Immutable]
    public abstract class ArchitectureConstraintActionRule : CustomAttributeQuickActionRule
    {
    }
}
