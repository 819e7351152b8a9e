/*
 * Wraps a Roslyn symbol, with its declaring syntax node and document, as an ICodeElement and
 * translates Roslyn symbol and type kinds into the model's own kinds. The full name, string check,
 * language adapter and syntax identifier are each computed once, on first use, through Lazy
 * fields. The adapter comes from the language service for the symbol's language. The syntax
 * identifier and the syntax-based Kind both go through that adapter, so they need a service that
 * can supply one. GetReferenceTypeFields builds child elements that share this element's document
 * and language service.
 */
using PostSharp.Aspects;
using PostSharp.Patterns;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using System;
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using System.Linq;
using TypeKind = PostSharp.VisualStudio.Abstractions.Model.Code.TypeKind;

namespace PostSharp.VisualStudio.Abstractions.Services.Language
{
    /// <summary>
    /// All fields are readonly and set only in the constructor. The Lazy wrappers cache derived
    /// values rather than changing any state a caller can see.
    /// </summary>
    [Immutable]
    public sealed class RoslynCodeElement : ICodeElement
    {
        private readonly ILanguageService _languageService;

        [Reference]
        public ISymbol Symbol { get; }

        [Reference]
        private readonly SyntaxNode _syntaxNode;

        [Reference]
        public Document Document { get; }

        [Reference]
        private readonly Lazy<string> _fullName;

        [Reference]
        private readonly Lazy<bool> _isString;

        private readonly Lazy<SyntaxNodeIdentifier> _syntaxNodeIdentifier;

        [Reference]
        private readonly Lazy<LanguageAdapter> _languageAdapter;

        /// <summary>
        /// Nothing is computed here; each Lazy runs its factory once, on first access. The adapter
        /// factory captures the symbol and languageService parameters directly.
        /// </summary>
        public RoslynCodeElement([Required] ISymbol symbol, [Required] SyntaxNode syntaxNode, Document document, ILanguageService languageService)
        {
            _languageService = languageService;
            Symbol = symbol;
            Document = document;
            _syntaxNode = syntaxNode;
            _fullName = new Lazy<string>(() => SymbolExtensions.GetFullName(Symbol));
            _isString = new Lazy<bool>(IsStringCore);
            _languageAdapter = new Lazy<LanguageAdapter>(() => languageService.GetLanguageAdapter(symbol.Language));
            _syntaxNodeIdentifier = new Lazy<SyntaxNodeIdentifier>(GetSyntaxNodeIdentifier);
        }

        private SyntaxNodeIdentifier GetSyntaxNodeIdentifier()
        {
            // Returns null when no syntax node is held. Otherwise the first call also resolves the
            // language adapter.
            return _syntaxNode == null ? null : LanguageAdapter.GetIdentifier(_syntaxNode);
        }

        private bool IsStringCore()
        {
            // Only fields, properties, events and parameters have a declared type to test, so
            // methods, types and the rest are never strings. The test is on the exact special
            // type, so a string[] or object member is false.
            switch (Symbol.Kind)
            {
                case SymbolKind.Field:
                    return ((IFieldSymbol) Symbol).Type.SpecialType == SpecialType.System_String;
                case SymbolKind.Property:
                    return ((IPropertySymbol) Symbol).Type.SpecialType == SpecialType.System_String;
                case SymbolKind.Event:
                    return ((IEventSymbol) Symbol).Type.SpecialType == SpecialType.System_String;
                case SymbolKind.Parameter:
                    return ((IParameterSymbol) Symbol).Type.SpecialType == SpecialType.System_String;
                default:
                    return false;
            }
        }

        public LanguageAdapter LanguageAdapter => _languageAdapter.Value;

        /// <summary>
        /// Accepts exactly the eight kinds that DeclarationKind maps, so a symbol passing this
        /// check never reaches that property's assertion.
        /// </summary>
        public static bool IsSymbolSupported(ISymbol symbol)
        {
            var kind = symbol.Kind;
            return kind == SymbolKind.NamedType ||
                kind == SymbolKind.Event ||
                kind == SymbolKind.Field ||
                kind == SymbolKind.Method ||
                kind == SymbolKind.Namespace ||
                kind == SymbolKind.Assembly ||
                kind == SymbolKind.Parameter ||
                kind == SymbolKind.Property;
        }

        public DeclarationKind DeclarationKind
        {
            get
            {

                var symbol = Symbol.Kind;

                switch (symbol)
                {
                    case SymbolKind.Field:
                        return DeclarationKind.Field;
                    case SymbolKind.Method:
                        // Instance and static constructors both map to Constructor. Every other
                        // method kind, such as accessors or operators, is a plain Method.
                        if (Symbol is IMethodSymbol methodSymbol &&
                            (methodSymbol.MethodKind == MethodKind.Constructor || methodSymbol.MethodKind == MethodKind.StaticConstructor))
                        {
                            return DeclarationKind.Constructor;
                        }
                        else
                        {
                            return DeclarationKind.Method;
                        }
                    case SymbolKind.Namespace:
                        return DeclarationKind.Namespace;
                    case SymbolKind.Parameter:
                        return DeclarationKind.Parameter;
                    case SymbolKind.Property:
                        return DeclarationKind.Property;
                    case SymbolKind.Event:
                        return DeclarationKind.Event;
                    case SymbolKind.Assembly:
                        return DeclarationKind.Assembly;
                    case SymbolKind.NamedType:
                        return DeclarationKind.Type;
                    default:
                        // Reached for kinds outside the supported eight, such as locals or type
                        // parameters.
                        throw new AssertionFailedException($"Invalid declaration kind: {Symbol.Kind}");
                }
            }
        }

        public TypeKind TypeKind
        {
            get
            {
                if (Symbol is INamedTypeSymbol namedTypeSymbol)
                {
                    // Only classes and structs get their own kind. Interfaces, enums, delegates
                    // and symbols that are not named types all fall through to Other.
                    switch (namedTypeSymbol.TypeKind)
                    {
                            case Microsoft.CodeAnalysis.TypeKind.Class:
                                return TypeKind.Class;
                            case Microsoft.CodeAnalysis.TypeKind.Struct:
                                return TypeKind.Struct;
                    }
                }
                
                return TypeKind.Other;
            }
        }

        public bool IsStatic => Symbol.IsStatic;

        LanguageAdapter ICodeElement.LanguageAdapter => this.LanguageAdapter;

        public string FullName => _fullName.Value;

        public SyntaxNodeIdentifier SyntaxNodeIdentifier => _syntaxNodeIdentifier.Value;

        public bool IsString => _isString.Value;

        public CodeElementKind Kind
        {
            get
            {
                // The adapter's syntax-based kind is preferred; the mapping from the symbol kind
                // is used only when no node is held.
                if (_syntaxNode != null)
                {
                    return LanguageAdapter.ToCodeElementKind( _syntaxNode);
                }

                return ToCodeElementKind(Symbol.Kind);
            }
        }

        public string Name => Symbol.Name;

        private static CodeElementKind ToCodeElementKind(SymbolKind kind)
        {
            // Parameters and assemblies give Unknown here, even though DeclarationKind supports
            // them.
            switch (kind)
            {
                case SymbolKind.Event:
                case SymbolKind.Field:
                case SymbolKind.Method:
                case SymbolKind.Property:
                    return CodeElementKind.Member;
                case SymbolKind.NamedType:
                    return CodeElementKind.Type;
                case SymbolKind.Namespace:
                    return CodeElementKind.Namespace;
                default:
                    return CodeElementKind.Unknown;
            }
        }

        public IEnumerable<string> GetCustomAttributeTypeNames()
        {
            // MetadataName has no namespace and keeps the generic arity suffix; for example, a
            // generic attribute Foo<T> yields Foo`1. ToArray returns a snapshot rather than a
            // deferred query.
            return Symbol.GetAttributes().Select(attribute => attribute.AttributeClass.MetadataName).ToArray();
        }

        public IEnumerable<ICodeElement> GetReferenceTypeFields()
        {
            // Only named types have member fields, so any other symbol yields an empty sequence.
            if (!(Symbol is INamedTypeSymbol type))
            {
                return Array.Empty<ICodeElement>();
            }

            var typeMembers = type.GetMembers();

            // Auto-properties are found through their generated backing fields, whose
            // AssociatedSymbol is the property. A property without a backing field is not
            // included.
            var autoProperties = typeMembers
                .OfType<IFieldSymbol>()
                .Select(field => field.AssociatedSymbol)
                .OfType<IPropertySymbol>()
                .Where(property => !property.IsStatic && IsObjectReference(property.Type));

            // Backing fields are dropped here because their properties were already taken above,
            // so each auto-property appears once, as a property. Accessibility is not filtered:
            // any non-static field of a reference type qualifies.
            var privateFields = typeMembers
                .OfType<IFieldSymbol>()
                .Where(field => !IsBackingField(field) && !field.IsStatic && IsObjectReference(field.Type));

            var allFields = autoProperties.Concat<ISymbol>(privateFields);

            return allFields
                .Select(member =>
                {
                    // Keeps only a declaration in the same file as this element's node. For
                    // example, a field declared in another partial part of the type has no
                    // matching reference and is dropped. This lookup reads _syntaxNode, so this
                    // element must hold a node.
                    var node = member.DeclaringSyntaxReferences
                        .FirstOrDefault(reference => reference.SyntaxTree.FilePath == _syntaxNode.SyntaxTree.FilePath)?.GetSyntax();
                    return node == null ? null : new RoslynCodeElement(member, node, Document, _languageService);
                })
                .Where(n => n != null)
                .ToArray();
        }

        private static bool IsBackingField(IFieldSymbol field) => field.AssociatedSymbol is IPropertySymbol;

        /// <summary>
        /// Value types and string are both excluded; for example, List&lt;int&gt; qualifies, while
        /// int and string do not.
        /// </summary>
        private static bool IsObjectReference(ITypeSymbol type)
        {
            bool isString = type.SpecialType == SpecialType.System_String;
            return type.IsReferenceType && !isString;
        }


        public string DisplayName => Symbol.ToDisplayString();

        /// <summary>
        /// Null for symbols with no containing type, such as top-level types and namespaces.
        /// </summary>
        public string DeclaringTypeDisplayName => Symbol.ContainingType?.ToDisplayString();

        public bool IsEnumerable()
        {
            bool IsTypeEnumerable(ITypeSymbol type)
            {
                // AllInterfaces lists the implemented interfaces, inherited ones included, but not
                // the type itself. String counts here, since it implements IEnumerable.
                return type.AllInterfaces.Any(t => t.SpecialType == SpecialType.System_Collections_Generic_IEnumerable_T ||
                                                   t.SpecialType == SpecialType.System_Collections_IEnumerable);
            }

            // Only fields and properties are tested; parameters, types and all other symbols
            // return false.
            switch (Symbol)
            {
                case IFieldSymbol field:
                    return IsTypeEnumerable(field.Type);
                case IPropertySymbol prop:
                    return IsTypeEnumerable(prop.Type);
                default:
                    return false;
            }
        }
    }
}
