/*
 * Compares filters by a string set: equality needs the base comparison to pass and the other
 * filter to be a StringFilterBase holding the same strings, and the hash code is built to agree
 * with that rule.
 */
using PostSharp.Patterns.Collections;
using System;
using PostSharp.Patterns.Model;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Filters
{
    /// <summary>
    /// Base implementation of <see cref="IQuickActionFilter"/> that uses a set of strings.
    /// </summary>
    public abstract class StringFilterBase : CachableQuickActionFilter
    {
        [Child]
        protected AdvisableHashSet<string> Strings { get; private set; } = new AdvisableHashSet<string>();

        public override bool Equals(IQuickActionFilter? other)
        {
            if (!base.Equals(other))
            {
                return false;
            }

            if (other is not StringFilterBase that)
            {
                return false;
            }

            // SetEquals ignores order, so two filters with the same strings added differently are
            // equal.
            return Strings.SetEquals(that.Strings);
        }


        protected override int CalculateHashCode()
        {
            var hashCode = 17;
            hashCode = hashCode * 23 + base.CalculateHashCode();
            // Adding each string's hash keeps the result independent of enumeration order,
            // matching SetEquals.
            foreach (var value in Strings)
            {
                hashCode += value.GetHashCode();
            }

            return hashCode;
        }
    }
}
