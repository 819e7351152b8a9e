using System.Threading;
using System.Threading.Tasks;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.QuickAction;
using PostSharp.Settings.Utilities.ValueTaskConversion;

#pragma warning disable CS0436 // Type conflicts with imported type

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Domain
{
    /// <summary>
    /// Marked immutable, so this rule keeps no state of its own and may be shared across editor
    /// sessions.
    /// </summary>
    [Immutable]
    internal sealed class RecordableActionDiagnosticActionRule
        : AggregatableAttributeQuickActionDiagnosticActionRule
    {
        [Immutable]
        private sealed class RecordableAction
            : CustomAttributeQuickAction
        {
            /// <summary>
            /// Each call builds a fresh aggregatable instance bound to this action and the given
            /// context; the token is not used.
            /// </summary>
            public override ValueTask<IQuickActionInstance> CreateInstanceAsync(
                QuickActionContext context,
                CancellationToken cancellationToken) =>
                (new AggregatableClientActionInstance(this, context) as IQuickActionInstance).ToValueTask();
        }
    }
}
