using Microsoft.CodeAnalysis;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System;

namespace PostSharp.VisualStudio.Abstractions.Services.Language
{
    public static class SymbolExtensions
    {
        /// <summary>
        /// Each thread gets its own visitor and buffer, so concurrent callers never share a
        /// builder; the visitor is created lazily on first use per thread.
        /// </summary>
        [ThreadStatic]
        private static CodeElementFullNameSymbolVisitor _visitor;

        public static string GetFullName(this ISymbol symbol)
        {
            // The buffer must be cleared before reuse, or this name would be appended to the
            // previous call's result.
            if (_visitor == null) { _visitor = new(); }
            else _visitor.Reset();

            _visitor.Visit(symbol);

            // The returned string is a copy, so later reuse of the buffer does not change it.
            return _visitor.GetFullName();
        }

        /// <summary>
        /// This class computes the stable name the way PostSharp IL weaver at the <see cref="CodeElement.StableName"/> format.
        /// </summary>
        [ThreadAffine]
        private class CodeElementFullNameSymbolVisitor : SymbolVisitor
        {
            [Reference]
            private readonly System.Text.StringBuilder _nameBuilder = new System.Text.StringBuilder(128);

            /// <inheritdoc />
            public override void VisitNamespace(INamespaceSymbol symbol)
            {
                // The global namespace adds nothing, so a top-level type yields just its name,
                // with no leading dot.
                if (!symbol.IsGlobalNamespace)
                {
                    // Other namespaces are referenced including the containing namespace's name.
                    VisitIfNotNull(symbol.ContainingNamespace);

                    Append(symbol.Name);
                }
            }

            /// <inheritdoc />
            public override void VisitNamedType(INamedTypeSymbol symbol)
            {
                // We prepend the namespace or enclosing type.
                if (!VisitIfNotNull(symbol.ContainingType))
                {
                    // A nested type takes its namespace through the outer type, so the namespace
                    // is visited only for top-level types, e.g. N.Outer.Inner.
                    VisitIfNotNull(symbol.ContainingNamespace);
                }

                Append(symbol.Name);
            }

            /// <inheritdoc />
            public override void VisitField(IFieldSymbol symbol) => VisitMember(symbol);

            /// <inheritdoc />
            public override void VisitEvent(IEventSymbol symbol) => VisitMember(symbol);

            /// <inheritdoc />
            public override void VisitMethod(IMethodSymbol symbol) => VisitMember(symbol);

            /// <inheritdoc />
            public override void VisitProperty(IPropertySymbol symbol) => VisitMember(symbol);

            /// <inheritdoc />
            public override void VisitParameter(IParameterSymbol symbol)
            {
                // Parameters are prepended by containing symbol, which we visit, then '@'
                // and then parameter name.
                VisitIfNotNull(symbol.ContainingSymbol);
                // Written directly rather than through Append, so no dot goes before '@'; a
                // parameter p of method M on N.T yields N.T.M@p.
                _nameBuilder.Append('@');
                _nameBuilder.Append(symbol.Name);
            }

            /// <summary>
            /// Returns the string representation of this type's <see cref="CodeElement.StableName"/>.
            /// </summary>
            /// <returns>String that contains code element's full name.</returns>
            public string GetFullName()
            {
                return _nameBuilder.ToString();
            }

            /// <summary>
            /// Helper method for sharing the logic of handling containing type and symbol name.
            /// </summary>
            /// <param name="symbol">Symbol whose containing type and name should be appended to the name.</param>
            private void VisitMember(ISymbol symbol)
            {
                // We prepend the containing type first.
                VisitIfNotNull(symbol.ContainingType);

                // Generic arity and signatures are not added, so overloads of one method share a
                // name.
                Append(symbol.Name);
            }


            /// <summary>
            /// Accepts <paramref name="symbol"/>'s visitor, if the <paramref name="symbol"/> is
            /// not <see langword="null"/>.
            /// </summary>
            /// <param name="symbol">The symbol whose visitor to call, if not <see langword="null"/>.</param>
            /// <returns><see langword="true"/> if <paramref name="symbol"/> is not <see langword="null"/>,
            /// <see langword="false"/> otherwise.</returns>
            private bool VisitIfNotNull(ISymbol? symbol)
            {
                if (symbol == null) { return false; }

                Visit(symbol);
                return true;
            }

            /// <summary>
            /// Appends the <paramref name="name"/>, if there is already a name in 
            /// the <see cref="_nameBuilder"/>, it will append <c>.</c> before to properly
            /// separate individual element's name.
            /// </summary>
            /// <param name="name">Name to append.</param>
            private void Append(string name)
            {
                // A dot goes only between segments, so an empty builder starts without a
                // separator.
                if (_nameBuilder.Length > 0)
                    _nameBuilder.Append('.');

                _nameBuilder.Append(name);
            }

            internal void Reset() => _nameBuilder.Clear();
        }
    }
}
