/*
 * Exports a shared, immutable quick action rule, registered as an IQuickActionRule through both
 * System.Composition and OwnExport, that offers to apply
 * PostSharp.Constraints.ComponentInternalAttribute to a member. The constructor hands
 * MulticastTargets.AnyMember to the base rule and adds one nested action carrying the title and
 * attribute name.
 */
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using PostSharp.VisualStudio.CodeLens.Common;
using PostSharp.Extensibility;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Architecture
{
    [Immutable]
    [System.Composition.Export( typeof(IQuickActionRule) )]
    [System.Composition.Shared]
    [OwnExport( typeof(IQuickActionRule) )]
    internal sealed class ComponentInternalConstraintActionDiagnosticActionRule : ArchitectureConstraintActionRule
    {
        /// <summary>
        /// Only the AnyMember target separates this rule from the type-level rule, which offers the
        /// same title and attribute.
        /// </summary>
        public ComponentInternalConstraintActionDiagnosticActionRule() : base( MulticastTargets.AnyMember )
        {
            this.AddAction( new ComponentInternalConstraintAction() );
        }

        [Immutable]
        private class ComponentInternalConstraintAction : CustomAttributeQuickAction
        {
            public ComponentInternalConstraintAction()
                : base( "Restrict the use to the current component", "PostSharp.Constraints.ComponentInternalAttribute" )
            {
                this.Category = QuickActionCategory.Architecture;
            }
        }
    }
}
