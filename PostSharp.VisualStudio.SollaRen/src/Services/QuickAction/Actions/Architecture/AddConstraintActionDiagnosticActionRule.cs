/*
 * Offers, on any type or member, one action titled "Add an architecture constraint" that opens a
 * selection of other architecture actions. When asked for its choices, the nested action awaits
 * the imported provider, queries it through the imported context filter for architecture-category
 * actions other than itself, and turns the result into instances for the current context.
 */
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Extensibility;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Architecture
{
    [Immutable]
    [System.Composition.Export( typeof(IQuickActionRule) )]
    [System.Composition.Shared]
    [OwnExport( typeof(IQuickActionRule) )]
    internal sealed class AddConstraintActionDiagnosticActionRule : QuickActionRule
    {
        public AddConstraintActionDiagnosticActionRule()
            : base( MulticastTargets.AnyType | MulticastTargets.AnyMember, MulticastAttributes.All, PostSharpPackages.PostSharp30Package )
        {
            this.AddAction( new AddConstraintAction() );
        }
        [ImportQuickActionProvider]
        private AsyncRef<QuickActionProvider> QuickActionProviderRef { get; set; }

        [ImportQuickActionContextFilter]
        private IQuickActionContextFilterEvaluator QuickActionContextEvaluator { get; set; }

        [Immutable]
        private class AddConstraintAction : SelectActionAction
        {
            public AddConstraintAction()
                : base( null, "Add an architecture constraint", new SelectActionOptions( "Select the constraint to add:" ) )
            {
                this.Category = QuickActionCategory.Architecture;
            }
            protected override async ValueTask<IEnumerable<IQuickActionInstance>> GetActionsAsync(QuickActionContext context, CancellationToken cancellationToken)
            {
                // The cast holds because this action is only added by this rule's constructor, so
                // its Rule is this type, and the imported properties are read through it.
                var parent = (AddConstraintActionDiagnosticActionRule)this.Rule;

                var quickActionProvider = await parent.QuickActionProviderRef.GetValueAsync(cancellationToken);
                // Excluding AddConstraintAction keeps the selection from listing itself, which
                // would otherwise reopen the same menu.
                var quickActions = await quickActionProvider.GetActionsAsync(parent.QuickActionContextEvaluator, context,
                        a => a.Category == QuickActionCategory.Architecture && a.GetType() != typeof(AddConstraintAction), cancellationToken);


                return await quickActions.CreateInstancesAsync(context, cancellationToken);
            }
        }
    }
}
