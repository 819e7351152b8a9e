/*
 * Orders Aspect Explorer tree nodes for sorting and exposes three shared instances, one per sort
 * order. Every order puts null nodes first and ends by comparing short names ordinally. Only the
 * by-type order first ranks nodes by declaration kind, using a fixed priority table built once in
 * the static constructor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Abstractions.Options;

namespace PostSharp.VisualStudio.Package.View.AspectExplorer
{
    [Immutable]
    internal class CodeTreeNodeComparer : IComparer, IComparer<CodeTreeNodeViewModel>
    {
        /// <summary>
        /// Lower values sort earlier: delegates, then interfaces, enums, structures, classes,
        /// namespaces and files.
        /// </summary>
        private static readonly ImmutableDictionary<DeclarationKind, int> _priorities;

        static CodeTreeNodeComparer()
        {
            AlphabeticalComparer     = new CodeTreeNodeComparer( CodeSortOrder.Alphabetical );
            ByObjectTypeComparer     = new CodeTreeNodeComparer( CodeSortOrder.ByObjectType );
            ByObjectAccessComparer   = new CodeTreeNodeComparer( CodeSortOrder.ByObjectAccess );

            var builder = ImmutableDictionary.CreateBuilder<DeclarationKind, int>();
            builder.Add( DeclarationKind.Delegate, 1 );
            builder.Add( DeclarationKind.Interface, 2 );
            builder.Add( DeclarationKind.Enum, 3 );
            builder.Add( DeclarationKind.Structure, 4 );
            builder.Add( DeclarationKind.Class, 5 );
            builder.Add( DeclarationKind.Namespace, 6 );
            builder.Add( DeclarationKind.File, 7 );

            _priorities = builder.ToImmutable();
        }

        private readonly CodeSortOrder _sortOrder;

        private CodeTreeNodeComparer( CodeSortOrder sortOrder )
        {
            _sortOrder = sortOrder;
        }

        private static int GetPriorityByKind( DeclarationKind kind )
        {
            // Any kind not in the table gets 10, which places it after every listed kind; two
            // unlisted kinds tie here and fall through to name order.
            if ( !_priorities.TryGetValue( kind, out var priority ) )
            {
                priority = 10;
            }

            return priority;
        }

        public static readonly CodeTreeNodeComparer AlphabeticalComparer;

        public static readonly CodeTreeNodeComparer ByObjectTypeComparer;

        public static readonly CodeTreeNodeComparer ByObjectAccessComparer;

        /// <summary>
        /// This overload serves APIs that take a non-generic IComparer; a non-null argument of
        /// another type makes the cast throw.
        /// </summary>
        public int Compare( object x, object y ) =>
            Compare( (CodeTreeNodeViewModel) x, (CodeTreeNodeViewModel) y );

        public int Compare( CodeTreeNodeViewModel x, CodeTreeNodeViewModel y )
        {
            // A null node sorts before any non-null node, and two nulls compare equal.
            if ( x == null )
            {
                if ( y != null )
                {
                    return -1;
                }

                return 0;
            }

            if ( y == null )
            {
                return 1;
            }

            int comparisonResult = 0;

            // For example, a class (5) against an interface (2) gives a positive result, so the
            // interface sorts first whatever the names are.
            if ( _sortOrder == CodeSortOrder.ByObjectType )
            {
                var xPriority = GetPriorityByKind( x.Kind );
                var yPriority = GetPriorityByKind( y.Kind );

                comparisonResult = xPriority.CompareTo( yPriority );
            }

            if ( comparisonResult != 0 )
            {
                return comparisonResult;
            }
	            
            // Ordinal comparison goes by character code and is case-sensitive, so "Zeta" sorts
            // before "alpha".
            return string.Compare( x.ShortName, y.ShortName, StringComparison.Ordinal );
        }
    }
}
