using System.Diagnostics.CodeAnalysis;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Utilities;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Threading
{
    [Immutable]
    sealed class BackgroundMethodActionDiagnosticActionRule : CustomAttributeQuickActionRule
    {
        [Immutable]
        sealed class BackgroundMethodAction : CustomAttributeQuickAction
        {
            /// <summary>
            /// currentAttribute may be null when the target has no such attribute yet;
            /// otherAttributes and the snippet builder pass straight to the base action.
            /// </summary>
            public BackgroundMethodAction( ICustomAttributeQuickActionRule rule, CodeContext codeContext, [AllowNull] AttributeData currentAttribute, AttributeData[] otherAttributes,
                CodeSnippetBuilder codeSnippetBuilder ) : base(
                rule, codeContext, currentAttribute, otherAttributes, codeSnippetBuilder ) { }
        }
    }
}
