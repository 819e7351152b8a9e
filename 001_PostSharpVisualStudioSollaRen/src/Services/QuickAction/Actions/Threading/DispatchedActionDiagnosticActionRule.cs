using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Threading
{
    [Immutable]
    class DispatchedActionDiagnosticActionRule : CustomAttributeQuickActionRule
    {
        /// <summary>
        /// Adds no members; all behaviour comes from CustomAttributeQuickAction.
        /// </summary>
        [Immutable]
        class DispatchedAction : CustomAttributeQuickAction;
    }
}
