/*
 * Reports the IsStaticMember filter kind; the class adds nothing else to the cachable quick-action
 * filter base.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Filters
{
    public class StaticMemberFilter : CachableQuickActionFilter
    {
        public override QuickActionFilterKind Kind => QuickActionFilterKind.IsStaticMember;
    }
}
