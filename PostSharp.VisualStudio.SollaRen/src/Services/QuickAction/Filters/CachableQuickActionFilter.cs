/*
 * Base class that gives filters value equality by kind and caches the hash code after it is first
 * computed. Subclasses widen both equality and hashing by overriding Equals and CalculateHashCode
 * together.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System;
using System.Threading;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Filters
{
    [Immutable]
    public abstract class CachableQuickActionFilter : ICachableQuickActionFilter
    {
        [Reference]
        private readonly Lazy<int> _hashCode;

        protected CachableQuickActionFilter()
        {
            // The virtual CalculateHashCode runs on the first read of Value, not here, so subclass
            // fields are already set. PublicationOnly lets racing threads each compute a hash but
            // publishes only one result.
            this._hashCode = new Lazy<int>(this.CalculateHashCode, LazyThreadSafetyMode.PublicationOnly);
        }

        public abstract QuickActionFilterKind Kind { get; }

        public virtual bool Equals(IQuickActionFilter other)
        {
            // A null other lifts its Kind to null, so the comparison yields false.
            return this.Kind == other?.Kind;
        }

        public override bool Equals(object obj)
        {
            return obj is IQuickActionFilter other && this.Equals(other);
        }

        public override int GetHashCode()
        {
            return this._hashCode.Value;
        }

        protected virtual int CalculateHashCode()
        {
            return this.Kind.GetHashCode();
        }
    }
}
