/*
 * Represents a logical OR over any number of quick-action filters, kept in a fixed list.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Filters
{
    [Immutable]
    public class OrFilter : IQuickActionFilter
    {
        [Child]
        private ImmutableList<IQuickActionFilter> _filters;

       
        public OrFilter(params IQuickActionFilter[] filters)
        {

            // Copying the params array keeps later changes to the caller's array out of this
            // filter.
            this._filters = filters.ToImmutableList();
        }

        /// <summary>
        /// Callers get an IList view, but add or remove calls throw NotSupportedException.
        /// </summary>
        public IList<IQuickActionFilter> Filters => this._filters;
        public QuickActionFilterKind Kind => QuickActionFilterKind.Or;
    }
}
