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
        LanguageAdapter DefaultLanguageAdapter { get; }

        LanguageAdapter GetLanguageAdapter( string language );

        LanguageAdapter GetLanguageAdapter( DeclarationInfo declaration );

        LanguageAdapter GetLanguageAdapter( Model.ProjectSystem.IProjectInfo project );

        /// <summary>Applies the changes of the enhancers to the IDE's workspace.</summary>
        System.Threading.Tasks.ValueTask ApplyCodeRewritesAsync( IEnumerable<ICodeEnhancer> rewriters, System.Threading.CancellationToken cancellationToken );

        /// <summary>Gives the solution as the enhancers change it, without applying it.</summary>
        System.Threading.Tasks.ValueTask<Microsoft.CodeAnalysis.Solution> TransformSolutionAsync( IEnumerable<ICodeEnhancer> rewriters, System.Threading.CancellationToken cancellationToken );
    }

    /// <summary>
    /// A change of the code, made from a <see cref="TransformationSpecs.ICodeEnhancementSpec"/>.
    /// </summary>
    public interface ICodeEnhancer
    {
        string Title { get; }
    }

    /// <summary>
    /// A change of the code made on a Roslyn solution.
    /// </summary>
    public interface IRoslynCodeEnhancer : ICodeEnhancer
    {
        System.Threading.Tasks.ValueTask<Microsoft.CodeAnalysis.Solution> RewriteAsync( Microsoft.CodeAnalysis.Solution solution, System.Threading.CancellationToken cancellationToken );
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
