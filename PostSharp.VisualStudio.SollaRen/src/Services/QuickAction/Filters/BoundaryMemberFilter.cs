/*
 * A filter with no settings of its own, so it is equal to any filter of the same kind and hashes
 * only that kind.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Filters
{
    [Immutable]
    public class BoundaryMemberFilter : CachableQuickActionFilter
    {
        public override QuickActionFilterKind Kind
            => QuickActionFilterKind.IsBoundaryMember;
    }
}
