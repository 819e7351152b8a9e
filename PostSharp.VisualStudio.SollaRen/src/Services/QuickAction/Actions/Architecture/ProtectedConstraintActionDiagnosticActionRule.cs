/*
 * Registers one shared IQuickActionRule whose constructor adds a single nested action that offers
 * to apply the attribute named PostSharp.Constraints.ProtectedAttribute, with AnyMember passed to
 * the base rule as its targets.
 */
using PostSharp.Patterns.Threading;
using PostSharp.Extensibility;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Architecture;

/// <summary>
/// Both the rule and its nested action are marked immutable.
/// </summary>
[Immutable]
[System.Composition.Export( typeof(IQuickActionRule) )]
[System.Composition.Shared]
[OwnExport( typeof(IQuickActionRule) )]
internal sealed class ProtectedConstraintActionDiagnosticActionRule : ArchitectureConstraintActionRule
{
    public ProtectedConstraintActionDiagnosticActionRule() : base( MulticastTargets.AnyMember )
    {
        // The action is built once per rule; because the export is Shared, a composition container
        // reuses that one rule and its action.
        this.AddAction( new ProtectedConstraintAction() );
    }

    [Immutable]
    private class ProtectedConstraintAction : CustomAttributeQuickAction
    {
        public ProtectedConstraintAction()
            : base( "Restrict the use to derived types", "PostSharp.Constraints.ProtectedAttribute" )
        {
            // This runs after the base constructor, so it replaces any category the base set.
            this.Category = QuickActionCategory.Architecture;
        }
    }
}
