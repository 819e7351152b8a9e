/*
 * Exports one shared quick-action rule for the Model 5.0 package whose single action adds the
 * Recordable attribute. Instead of the default instance, the action returns an
 * AggregatableClientActionInstance over itself and the context, already completed as a ValueTask.
 */
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Utilities.ValueTaskConversion;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;

#pragma warning disable CS0436 // Type conflicts with imported type

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Domain
{
    [Immutable]
    [System.Composition.Export( typeof(IQuickActionRule) )]
    [System.Composition.Shared]
    [OwnExport( typeof(IQuickActionRule) )]
    internal sealed class RecordableActionDiagnosticActionRule
        : AggregatableAttributeQuickActionDiagnosticActionRule
    {
        public RecordableActionDiagnosticActionRule() : base( PostSharpPackages.Model50Package )
        {
            // The rule carries only this action.
            this.AddAction( new RecordableAction() );
        }

        [Immutable]
        private sealed class RecordableAction
            : CustomAttributeQuickAction
        {
            public RecordableAction() : base( "Record changes (undo and redo)", "PostSharp.Patterns.Recording.RecordableAttribute" ) { }

            /// <summary>
            /// Nothing is awaited, so the token goes unused; casting to the interface makes
            /// ToValueTask yield the interface type, not the concrete one.
            /// </summary>
            public override ValueTask<IQuickActionInstance> CreateInstanceAsync(
                QuickActionContext context,
                CancellationToken cancellationToken) =>
                (new AggregatableClientActionInstance(this, context) as IQuickActionInstance).ToValueTask();
        }
    }
}
