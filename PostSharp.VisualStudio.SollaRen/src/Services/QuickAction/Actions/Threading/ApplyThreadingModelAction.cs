/*
 * Builds the choice list for the "Apply a threading model" quick action. It walks the actions of
 * its owning rule, skips every selector action, and awaits one instance per remaining action,
 * keeping the rule's order.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Patterns.Threading;
using PostSharp.Extensibility;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Threading
{
    [Immutable]
    class ApplyThreadingModelAction : SelectActionAction
    {
        public ApplyThreadingModelAction()
            : base( null, "Apply a threading model", new SelectActionOptions( "Select the threading model:" ) )
        {
        }
        protected override async ValueTask<IEnumerable<IQuickActionInstance>> GetActionsAsync(
            QuickActionContext context, CancellationToken cancellationToken )
        {
            List<IQuickActionInstance> instances = [];

            foreach ( var quickAction in this.Rule.Actions )
            {
                // Selectors, this one included, are left out, so the list offers only actions that
                // apply a model directly.
                if ( quickAction is SelectActionAction )
                {
                    continue;
                }

                instances.Add( await quickAction.CreateInstanceAsync( context, cancellationToken ) );
            }

            return instances;
        }
    }
}
