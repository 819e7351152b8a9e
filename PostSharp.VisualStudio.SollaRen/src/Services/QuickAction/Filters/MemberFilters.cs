using System.Collections.Generic;
using System.Collections.Immutable;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Filters
{
    /// <summary>
    /// Matches a property that can be written, and any field or parameter.
    /// </summary>
    public class HasSetterFilter : CachableQuickActionFilter
    {
        public override QuickActionFilterKind Kind => QuickActionFilterKind.HasSetter;
    }

    /// <summary>
    /// Matches a field or a property whose accessors the compiler writes.
    /// </summary>
    public class FieldOrAutomaticPropertyFilter : CachableQuickActionFilter
    {
        public override QuickActionFilterKind Kind => QuickActionFilterKind.FieldOrAutomaticProperty;
    }

    /// <summary>
    /// Matches a field, property or parameter of a reference type.
    /// </summary>
    public class ReferenceTypeLocationFilter : CachableQuickActionFilter
    {
        public override QuickActionFilterKind Kind => QuickActionFilterKind.LocationTypeIsReferenceType;
    }

    /// <summary>
    /// Applies its filters to the type that declares the member of the context.
    /// </summary>
    [Immutable]
    public class DeclaringTypeFilter : IQuickActionFilter
    {
        [Child]
        private readonly ImmutableList<IQuickActionFilter> _filters;

        /// <param name="requiresDeclaringType">Whether a declaration that no type declares fails the filter.</param>
        public DeclaringTypeFilter( bool requiresDeclaringType, params IQuickActionFilter[] filters )
        {
            this.RequiresDeclaringType = requiresDeclaringType;
            this._filters = filters.ToImmutableList();
        }

        public bool RequiresDeclaringType { get; }

        public IEnumerable<IQuickActionFilter> Filters => this._filters;

        public QuickActionFilterKind Kind => QuickActionFilterKind.DeclaringType;
    }

    public static class QuickActionFilterExtensions
    {
        /// <summary>A filter that matches where the given one does not.</summary>
        public static NegateFilter Negate( this IQuickActionFilter filter ) => new( filter );
    }
}
