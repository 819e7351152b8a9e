/*
 * Reports the ReturnTypeIsVoid filter kind as its only member, inheriting everything else from the
 * cachable quick-action filter base.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Filters
{
    public class VoidReturnTypeFilter : CachableQuickActionFilter
    {
        public override QuickActionFilterKind Kind => QuickActionFilterKind.ReturnTypeIsVoid;
    }
}
