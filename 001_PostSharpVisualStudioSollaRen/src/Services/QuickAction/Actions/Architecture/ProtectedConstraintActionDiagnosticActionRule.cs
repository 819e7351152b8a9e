using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.SollaRen.Model.Code;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Architecture;

/// <summary>
/// Both the rule and its nested action are marked immutable.
/// </summary>
[Immutable]
internal sealed class ProtectedConstraintActionDiagnosticActionRule : ArchitectureConstraintActionRule
{
    [Immutable]
    private class ProtectedConstraintAction : CustomAttributeQuickAction
    {
    }
}
