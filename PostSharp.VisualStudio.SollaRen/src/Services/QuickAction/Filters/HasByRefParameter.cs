/*
 * Reports the HasByRefParameter filter kind; every other behavior comes from the cachable
 * quick-action filter base class.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Filters
{
    public class HasByRefParameter : CachableQuickActionFilter
    {
        public override QuickActionFilterKind Kind => QuickActionFilterKind.HasByRefParameter;
    }
}
