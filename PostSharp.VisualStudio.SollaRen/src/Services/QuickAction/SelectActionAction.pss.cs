/*
 * Offers a group quick action that lets the user pick one of several candidate actions. Subclasses
 * supply the candidates through GetActionsAsync, and CreateInstanceAsync wraps them in a
 * SelectActionActionInstance that carries the same options, or yields nothing when there are none.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.SollaRen.View.Options.CodeActions;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction
{
    [Immutable]
    internal abstract class SelectActionAction : QuickAction
    {
        [Reference]
        private readonly SelectActionOptions _options;

        /// <param name="rule">The rule that offers the action, or null when the rule sets it as the action is added.</param>
        /// <param name="options">How the page that lets the user choose presents the choice.</param>
        protected SelectActionAction( QuickActionRule? rule, string caption, SelectActionOptions options )
            : base( rule!, caption )
        {
            this._options = options;
        }

        protected abstract ValueTask<IEnumerable<IQuickActionInstance>> GetActionsAsync( QuickActionContext context, CancellationToken cancellationToken );

        public override async ValueTask<IQuickActionInstance?> CreateInstanceAsync( QuickActionContext context, CancellationToken cancellationToken )
        {
            // Every candidate must be a QuickActionInstance, because Cast throws
            // InvalidCastException otherwise.
            ImmutableList<QuickActionInstance> quickActionInstances = (await this.GetActionsAsync( context, cancellationToken )).Cast<QuickActionInstance>().ToImmutableList();

            // With no candidates there is nothing to choose, so no instance is offered.
            if ( quickActionInstances.Count == 0 )
            {
                return null;
            }

            return new SelectActionActionInstance( this, context, quickActionInstances, this._options );
        }

        /// <summary>
        /// Reported as a group because its instance exposes the candidates as children.
        /// </summary>
        public override bool IsGroup => true;
    }
}
