/*
 * Base for quick actions, holding the owning rule, the caption and init-only metadata such as
 * category, visibility and description. Subclasses create a per-context instance through
 * CreateInstanceAsync.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction
{
    [Immutable]
    public abstract partial class QuickAction
        : IQuickAction
    {
        [Reference]
        /// <summary>The rule that offers the action; a rule sets it when the action is added to it.</summary>
        protected internal QuickActionRule Rule { get; internal set; }

        protected QuickAction( QuickActionRule rule, string caption )
        {
            this.Rule = rule;
            this.Caption = caption;
        }

        /// <summary>
        /// Defaults to the runtime type's full name, so each subclass gets a distinct id unless it
        /// overrides this.
        /// </summary>
        public virtual string Id => this.GetType().FullName;

        [Reference]
        public QuickActionCategory Category { get; protected init; }

        public QuickActionVisibility DefaultVisibility { get; protected init; }

        IQuickAction IQuickActionProperties.QuickAction => this;

        /// <summary>
        /// Fixed at zero for every action; it is not virtual.
        /// </summary>
        public float Priority => 0;

        public string Caption { get; }

        public string Description { get; protected init; }

        public virtual bool IsGroup => false;

        /// <summary>
        /// Explicit implementation exposes the concrete rule through the interface type.
        /// </summary>
        IQuickActionRule IQuickAction.Rule => this.Rule;

        public abstract ValueTask<IQuickActionInstance> CreateInstanceAsync( QuickActionContext context, CancellationToken cancellationToken );
    }
}
