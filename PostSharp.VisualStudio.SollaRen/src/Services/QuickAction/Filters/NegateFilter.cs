/*
 * Represents the logical negation of a single quick-action filter, holding the inner filter and
 * reporting kind Not.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Filters
{
    [Immutable]
    public class NegateFilter : IQuickActionFilter
    {
        [field: Child] public IQuickActionFilter Filter { get; }

        public NegateFilter( IQuickActionFilter filter )
        {
            // The inner filter is stored as given, with no null check.
            this.Filter = filter;           
        }

        public QuickActionFilterKind Kind => QuickActionFilterKind.Not;
    }
}
