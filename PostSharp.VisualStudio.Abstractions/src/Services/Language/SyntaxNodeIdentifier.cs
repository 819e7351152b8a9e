/*
 * Keeps an unchangeable copy of parent names and builds a new stack from it on each call.
 */
using PostSharp.Patterns.Threading;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace PostSharp.VisualStudio.Abstractions.Services.Language
{
    [Immutable]
    public class SyntaxNodeIdentifier
    {
        readonly ImmutableArray<string> _items;

        public SyntaxNodeIdentifier( IReadOnlyCollection<string> parentNames )
        {
            _items = parentNames.ToImmutableArray();
        }

        /// <summary>
        /// The last name pops first: from [A, B], Pop gives B, then A.
        /// </summary>
        public Stack<string> ToStack() => new( _items );
    }
}
