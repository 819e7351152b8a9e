/*
 * Caches boolean quick-action filter outcomes per pair of context and filter, so a filter
 * evaluated once within a scope can be answered again from the dictionary. Callers query
 * GetFilterResult first and, on a null answer, evaluate the filter and store the outcome through
 * SetFilterResult. Only filters implementing ICachableQuickActionFilter are ever stored or found.
 * A stopwatch runs from construction until Dispose.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System;
using System.Diagnostics;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction
{
    [ReaderWriterSynchronized]
    public class QuickActionEvaluationCache : IDisposable
    {
        /// <summary>
        /// Name of the cache (for identification purposes).
        /// </summary>
        private readonly string _cacheScopeName;

        /// <summary>
        /// Stopwatch for the lifetime of this cache.
        /// </summary>
        [Reference]
        private readonly Stopwatch _scopeWatch;

        /// <summary>
        /// Cache of quick action filter results.
        /// </summary>
        [Child]
        private AdvisableDictionary<FilterResultCacheKey, bool> _cache = new AdvisableDictionary<FilterResultCacheKey, bool>(32);

        public QuickActionEvaluationCache(string cacheScopeName)
        {
            _cacheScopeName = cacheScopeName;
            _scopeWatch = Stopwatch.StartNew();
        }

        /// <summary>
        /// Cache key for quick action evaluation results.
        /// </summary>
        private readonly struct FilterResultCacheKey : IEquatable<FilterResultCacheKey>
        {
            private readonly QuickActionContext _context;
            private readonly ICachableQuickActionFilter _filter;

            public FilterResultCacheKey(QuickActionContext context, ICachableQuickActionFilter filter)
            {
                _context = context;
                _filter = filter;
            }

            public bool Equals(FilterResultCacheKey other)
            {
                // Two keys match only when both the context and the filter compare equal by their
                // own Equals, so the cache follows whatever equality those types define.
                return _context.Equals(other._context) && _filter.Equals(other._filter);
            }

            public override bool Equals(object obj)
            {
                return obj is FilterResultCacheKey key && this.Equals(key);
            }

            public override int GetHashCode()
            {
                // Unchecked lets the multiply-add overflow wrap instead of throwing; with context
                // hash 5 and filter hash 7 the result is (17*23+5)*23+7 = 9115.
                unchecked
                {
                    const int prime = 23;

                    int hash = 17;
                    hash = hash * prime + _context.GetHashCode();
                    hash = hash * prime + _filter.GetHashCode();

                    return hash;
                }
            }
        }

        public void Dispose()
        {
            _scopeWatch.Stop();
        }

        public bool? GetFilterResult(QuickActionContext context, IQuickActionFilter filter)
        {
            // A non-cachable filter yields null at once, the same answer as a miss, so callers
            // cannot tell the two apart and must evaluate the filter themselves in both cases.
            if (filter is ICachableQuickActionFilter cachableFilter &&
                _cache.TryGetValue(new FilterResultCacheKey(context, cachableFilter), out var value))
            {
                return value;
            }

            return null;
        }

        public void SetFilterResult(QuickActionContext context, IQuickActionFilter filter, bool value)
        {
            if (filter is ICachableQuickActionFilter cachableFilter)
            {
                // The indexer overwrites any earlier result for the same key, while writes for
                // non-cachable filters are silently dropped.
                _cache[new FilterResultCacheKey(context, cachableFilter)] = value;
            }
        }

        public override string ToString() => $"QuickActionEvaluationCache Name='{_cacheScopeName}'";
    }
}
