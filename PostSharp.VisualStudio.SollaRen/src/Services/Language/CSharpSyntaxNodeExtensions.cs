/*
 * Syntax helpers that check Roslyn declarations for a constructor declared directly in the type,
 * or for an accessor, by comparing each accessor keyword's text ordinally.
 */
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System;
using System.Linq;

namespace PostSharp.VisualStudio.SollaRen.Services.Language
{
    public static class CSharpSyntaxNodeExtensions
    {
        public static bool HasAccessor(this BasePropertyDeclarationSyntax property, string accessorKeyword)
            => property.AccessorList != null && property.AccessorList.Accessors.Any(x => x.Keyword.Text.Equals(accessorKeyword, StringComparison.Ordinal));

        /// <summary>
        /// Only constructors that are direct children of the type count, so any explicit one, even
        /// a parameterless or static one, makes this true.
        /// </summary>
        public static bool HasNonDefaultConstructor(this TypeDeclarationSyntax node)
        => node.ChildNodes()
               .OfType<ConstructorDeclarationSyntax>()
               .Any();

        public static bool HasOnAdd(this EventDeclarationSyntax @event) => HasAccessor(@event, SyntaxFacts.GetText(SyntaxKind.AddKeyword));

        public static bool HasOnRemove(this EventDeclarationSyntax @event) => HasAccessor(@event, SyntaxFacts.GetText(SyntaxKind.RemoveKeyword));

        public static bool HasGetter(this PropertyDeclarationSyntax property) => property.HasAccessor("get");
    }
}
