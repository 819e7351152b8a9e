/*
 * Offers to mark a method with PostSharp's DispatchedAttribute, captioned "Run on the object's
 * thread". It uses the same package and method filters as the background rule and, like it, is
 * exported as a shared IQuickActionRule.
 */
using PostSharp.Patterns.Threading;
using PostSharp.Extensibility;
using PostSharp.VisualStudio.SollaRen.Services.QuickAction.Filters;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Threading
{
    [Immutable]
    [System.Composition.Export( typeof(IQuickActionRule) )]
    [System.Composition.Shared]
    [OwnExport( typeof(IQuickActionRule) )]
    class DispatchedActionDiagnosticActionRule : CustomAttributeQuickActionRule
    {
        /// <summary>
        /// Like a background method, a dispatched method returns nothing and has no by-reference parameter.
        /// </summary>
        public DispatchedActionDiagnosticActionRule()
            : base( MulticastTargets.Method, MulticastAttributes.All, PostSharpPackages.Threading40Package )
        {
            // Both filters match the background rule's, so the two rules accept exactly the same
            // methods.
            this.AddFilter( new VoidReturnTypeFilter() );
            this.AddFilter( new HasByRefParameter().Negate() );
            this.AddAction( new DispatchedAction() );
        }

        /// <summary>
        /// In primary-constructor form, the caption and the attribute's full type name go straight
        /// to the base constructor.
        /// </summary>
        [Immutable]
        class DispatchedAction() : CustomAttributeQuickAction( "Run on the object's thread", "PostSharp.Patterns.Threading.DispatchedAttribute" );
    }
}
