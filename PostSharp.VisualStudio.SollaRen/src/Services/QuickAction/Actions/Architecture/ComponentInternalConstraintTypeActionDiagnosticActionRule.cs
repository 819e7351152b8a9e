/*
 * Exports a shared, immutable quick action rule, registered as an IQuickActionRule through
 * System.Composition and OwnExport, that offers to apply
 * PostSharp.Constraints.ComponentInternalAttribute to a type. Its constructor passes
 * MulticastTargets.AnyType to the base rule and registers one nested action, which forwards the
 * title and full attribute name to CustomAttributeQuickAction and sets the Architecture category.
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
    internal sealed class ComponentInternalConstraintTypeActionDiagnosticActionRule : ArchitectureConstraintActionRule
    {
        public ComponentInternalConstraintTypeActionDiagnosticActionRule() : base( MulticastTargets.AnyType )
        {
            this.AddAction( new ComponentInternalConstraintTypeAction() );
        }

        [Immutable]
        private class ComponentInternalConstraintTypeAction : CustomAttributeQuickAction
        {
            /// <summary>
            /// The title and attribute name are the same as in the member-level action; only the
            /// owning rule's target kind differs.
            /// </summary>
            public ComponentInternalConstraintTypeAction()
                : base( "Restrict the use to the current component", "PostSharp.Constraints.ComponentInternalAttribute" )
            {
                this.Category = QuickActionCategory.Architecture;
            }
        }
    }
}
