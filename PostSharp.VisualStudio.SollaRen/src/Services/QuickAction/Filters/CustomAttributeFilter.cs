/*
 * Filter that matches on a set of custom attribute names plus three flags. Two instances are equal
 * when their kinds, flags and name sets match, ignoring order. The hash is built from the same
 * parts, so equal filters hash alike.
 */
using System;
using System.Collections.Generic;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Filters
{
    [Immutable]
    public class CustomAttributeFilter : CachableQuickActionFilter
    {
        [Child]
        private AdvisableHashSet<string> _customAttributes;

        public CustomAttributeFilter( params string[] customAttributes )
        {
            // The set drops duplicates, so ("A", "A") holds one entry and equals ("A").
            this._customAttributes = new AdvisableHashSet<string>( customAttributes );
        }

        public ISet<string> CustomAttributes => this._customAttributes;

        public bool Inherited { get; }

        public override QuickActionFilterKind Kind
            => QuickActionFilterKind.CustomAttribute;

        public bool Multicast { get; }

        public bool UseAspectReferences { get; }

        public override bool Equals(IQuickActionFilter other)
        {
            if (!base.Equals(other)) return false;
            // Base equality checks only the kind, so this cast keeps a different class with the
            // same kind from comparing equal.
            if (!(other is CustomAttributeFilter that)) return false;

            return this.Inherited == that.Inherited
                   && this.Multicast == that.Multicast
                   && this.UseAspectReferences == that.UseAspectReferences
                   && this.CustomAttributes.SetEquals(that.CustomAttributes);
        }

        protected override int CalculateHashCode()
        {
            int result = 17;
            result = result * 23 + base.CalculateHashCode();
            result = result * 23 + this.Inherited.GetHashCode();
            result = result * 23 + this.Multicast.GetHashCode();
            result = result * 23 + this.UseAspectReferences.GetHashCode();
            // Summing the element hashes gives the same total in any iteration order, in line with
            // SetEquals: {"A","B"} and {"B","A"} add the same two values. Overflow wraps in
            // unchecked arithmetic.
            int attributesHash = 0;
            foreach (var attribute in this.CustomAttributes)
            {
                attributesHash += attribute.GetHashCode();
            }
            result = result * 23 + attributesHash;
            return result;
        }
    }
}
