/*
 * Reports the PropertyAccessor filter kind from a sealed, [Immutable] class; all other behavior
 * comes from the cachable quick-action filter base.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Filters
{
    [Immutable]
    public sealed class PropertyAccessorFilter : CachableQuickActionFilter
    {
        public override QuickActionFilterKind Kind => QuickActionFilterKind.PropertyAccessor;
    }
}
