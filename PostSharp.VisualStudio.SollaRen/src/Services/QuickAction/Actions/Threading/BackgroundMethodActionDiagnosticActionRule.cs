/*
 * Declares a quick-action rule that offers to mark a method with PostSharp's BackgroundAttribute.
 * The rule applies only when the Threading package is present and the method passes both
 * constructor filters. It is exported through System.Composition and OwnExport as a shared
 * IQuickActionRule.
 */
using System.Diagnostics.CodeAnalysis;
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
    sealed class BackgroundMethodActionDiagnosticActionRule : CustomAttributeQuickActionRule
    {
        /// <summary>
        /// A method that returns nothing and has no by-reference parameter can run in the background.
        /// </summary>
        public BackgroundMethodActionDiagnosticActionRule()
            : base( MulticastTargets.Method, MulticastAttributes.All, PostSharpPackages.Threading40Package )
        {
            this.AddFilter( new VoidReturnTypeFilter() );
            // Negate inverts the by-reference test, so methods with a ref or out parameter are
            // rejected.
            this.AddFilter( new HasByRefParameter().Negate() );
            this.AddAction( new BackgroundMethodAction() );
        }
        [Immutable]
        sealed class BackgroundMethodAction : CustomAttributeQuickAction
        {
            /// <summary>
            /// The attribute is named by its full type name string, not a type reference.
            /// </summary>
            public BackgroundMethodAction() : base( "Run in the background", "PostSharp.Patterns.Threading.BackgroundAttribute" ) { }
        }
    }
}
