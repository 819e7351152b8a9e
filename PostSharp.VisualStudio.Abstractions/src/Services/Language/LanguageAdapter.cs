/*
 * Abstract per-language adapter: each derived class supplies the language name and the syntax and
 * symbol operations that language-specific code needs, such as finding a node's declaring node or
 * identifier location, mapping nodes to symbols and code element kinds, naming declarations for
 * display, and building a code enhancer from a spec. Only the reading of referenced-assembly
 * attributes has a default, which returns the assembly symbol's own attributes and ignores the
 * compilation.
 */
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Abstractions.Services.Language.TransformationSpecs;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Abstractions.Services.Language;

public abstract class LanguageAdapter
{
	public abstract string LanguageName { get; }

    public abstract SyntaxNode GetDeclaringNode(SyntaxNode node);

    public abstract Location GetIdentifierLocation(SyntaxNode node);

    public abstract SyntaxNodeIdentifier GetIdentifier(SyntaxNode node);

    public abstract bool HasAutoAccessor(IPropertySymbol propertySymbol, CancellationToken cancellationToken);

    public abstract CodeElementKind ToCodeElementKind(SyntaxNode node);

    public abstract bool IsInterface(SyntaxNode node);
    public abstract ISymbol ToSymbol(SyntaxNode node, SemanticModel semanticModel, bool findSymbolInAncestors, CancellationToken cancellationToken);

    public abstract string GetClassViewName(DeclarationInfo declaration, ClassViewNameOptions options);
    public abstract DeclarationKind GetDisplayDeclarationKind(DeclarationInfo declaration);

	public abstract ValueTask<ICodeEnhancer> GetRewriterAsync(ICodeEnhancementSpec spec, CancellationToken cancellationToken);

    /// <summary>
    /// The assembly-level attributes of a referenced assembly, as the compilation sees them.
    /// </summary>
    public virtual IEnumerable<AttributeData> GetAttributesFromReference(Compilation compilation, IAssemblySymbol assembly) => assembly.GetAttributes();
}
