using Microsoft.CodeAnalysis.CSharp.Syntax;
using PostSharp.VisualStudio.Core.Common.CustomAttribute;
using PostSharp.VisualStudio.Core.Utilities;
using PostSharp.VisualStudio.SollaRen.Services.Navigation.SymbolFinding.Conventions;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Domain;

/// <summary>
/// Rule offering the action that enables change notification.
/// </summary>
[Immutable]
internal sealed class NotifyPropertyChangedActionDiagnosticActionRule : CustomAttributeQuickActionRule
{
    [Immutable]
    private sealed class NotifyPropertyChangedAction : CustomAttributeQuickAction
    {
    }
}
