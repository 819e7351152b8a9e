using System.Collections.Generic;
using PostSharp.VisualStudio.Abstractions.Model.Code;

namespace PostSharp.VisualStudio.Abstractions.Services.Language
{
    /// <summary>
    /// A declaration in the source code, as the language services see it.
    /// </summary>
    public interface ICodeElement
    {
        string Name { get; }

        string FullName { get; }

        string DisplayName { get; }

        string? DeclaringTypeDisplayName { get; }

        CodeElementKind Kind { get; }

        DeclarationKind DeclarationKind { get; }

        TypeKind TypeKind { get; }

        bool IsStatic { get; }

        bool IsString { get; }

        LanguageAdapter LanguageAdapter { get; }

        SyntaxNodeIdentifier SyntaxNodeIdentifier { get; }

        IEnumerable<string> GetCustomAttributeTypeNames();

        IEnumerable<ICodeElement> GetReferenceTypeFields();

        bool IsEnumerable();
    }

    /// <summary>
    /// Gives the language adapter of a language.
    /// </summary>
    public interface ILanguageService
    {
        LanguageAdapter GetLanguageAdapter( string language );
    }

    /// <summary>
    /// A change of the code, made from a <see cref="TransformationSpecs.ICodeEnhancementSpec"/>.
    /// </summary>
    public interface ICodeEnhancer
    {
        string Title { get; }
    }
}

namespace PostSharp.VisualStudio.Abstractions.Services.Language.TransformationSpecs
{
    /// <summary>
    /// Describes a change of the code of one element.
    /// </summary>
    public interface ICodeEnhancementSpec
    {
        ICodeElement CodeElement { get; }
    }
}
