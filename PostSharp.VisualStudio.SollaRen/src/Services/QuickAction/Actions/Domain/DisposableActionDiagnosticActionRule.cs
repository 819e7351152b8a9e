/*
 * Registers one shared quick-action rule through both composition exports, tied to the
 * Model50Package, that offers a single action applying the DisposableAttribute; each use of that
 * action builds an aggregatable client instance from the action and its context.
 */
using Microsoft.CodeAnalysis.CodeActions;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Utilities.ValueTaskConversion;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Domain
{
    [Immutable]
    [System.Composition.Export( typeof(IQuickActionRule) )]
    [System.Composition.Shared]
    [OwnExport( typeof(IQuickActionRule) )]
    internal sealed class DisposableActionDiagnosticActionRule : AggregatableAttributeQuickActionDiagnosticActionRule
    {
        public DisposableActionDiagnosticActionRule() : base( PostSharpPackages.Model50Package )
        {
            // The constructor adds this one action, so the rule carries exactly one action.
            this.AddAction( new DisposableAction() );
        }

        [Immutable]
        private sealed class DisposableAction : CustomAttributeQuickAction
        {
            public DisposableAction() : base( "Dispose the children with the object", "PostSharp.Patterns.Model.DisposableAttribute" ) { }

            /// <summary>
            /// The instance is built synchronously and returned as an already-completed ValueTask;
            /// the cancellation token is never checked.
            /// </summary>
            public override ValueTask<IQuickActionInstance> CreateInstanceAsync( QuickActionContext context, CancellationToken cancellationToken ) =>
                new AggregatableClientActionInstance( this, context ).ToValueTask<IQuickActionInstance>();
        }
    }
}
