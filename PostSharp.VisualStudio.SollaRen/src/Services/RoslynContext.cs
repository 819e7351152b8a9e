/*
 * Binds a quick-action context to a Roslyn symbol, its syntax node, semantic model and document.
 * Through object or RoslynContext, equality and hashing follow the symbol via
 * SymbolEqualityComparer.Default rather than the base rule of kinds and name. Library checks find
 * each project target's Roslyn project by id in the stored Roslyn solution and ask that project.
 * The declaring-type context is another RoslynContext for the containing type's declaration in the
 * same file, with no target projects.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using Microsoft.CodeAnalysis;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.Services.Dependencies;
using PostSharp.VisualStudio.Abstractions.Services.Language;
using PostSharp.VisualStudio.Abstractions.Utils;

namespace PostSharp.VisualStudio.SollaRen.Services;

[Immutable]
internal partial class RoslynContext : QuickAction.QuickActionContext, IEquatable<RoslynContext>
{
    private readonly ILanguageService _languageService;
    private readonly Solution _roslynSolution;

    [Reference]
    public Document Document { get; }

    [Reference]
    public ISymbol Symbol { get; }

    [Reference]
    public SyntaxNode SyntaxNode { get; }

    [Reference]
    private readonly SemanticModel _semanticModel;

    /// <summary>
    /// Every constructor chains to the first one, which builds a RoslynCodeElement, so this cast
    /// holds for instances created here.
    /// </summary>
    public LanguageAdapter LanguageAdapter => ((RoslynCodeElement) CodeElement).LanguageAdapter;

    public Compilation Compilation => this._semanticModel.Compilation;

    /// <summary>
    /// The context of a declaration of a document, for the projects that the document belongs to.
    /// </summary>
    internal RoslynContext( ISymbol symbol, SyntaxNode syntaxNode, SemanticModel semanticModel, Document? document, ImmutableList<IProjectInfo> projects,
        ISolutionInfo solution, string language, QuickAction.QuickActionEvaluationCache? cache, ILanguageService languageService )
        : base( new RoslynCodeElement( symbol, syntaxNode, document!, languageService ), cache!, projects, solution, language )
    {
        this.Symbol = symbol;
        this.SyntaxNode = syntaxNode;
        this._semanticModel = semanticModel;
        this.Document = document!;
        this._languageService = languageService;
        // Takes the solution from the document; with a null document this is null, and the third
        // constructor then overwrites it.
        this._roslynSolution = document?.Project.Solution!;
    }

    /// <summary>
    /// The context of a declaration of a document, for no project: the context of a declaring type.
    /// </summary>
    internal RoslynContext( ISymbol symbol, SyntaxNode syntaxNode, SemanticModel semanticModel, Document document, QuickAction.QuickActionEvaluationCache? cache, ILanguageService languageService )
        : this( symbol, syntaxNode, semanticModel, document, ImmutableList<IProjectInfo>.Empty, null!, document.Project.Language, cache, languageService )
    {
    }

    /// <summary>
    /// The context of a declaration of a Roslyn solution that no editor shows.
    /// </summary>
    internal RoslynContext( ISymbol symbol, SyntaxNode syntaxNode, SemanticModel semanticModel, QuickAction.QuickActionEvaluationCache? cache, ILanguageService? languageService, Solution? roslynSolution )
        : this( symbol, syntaxNode, semanticModel, roslynSolution?.GetDocument( syntaxNode.SyntaxTree ), ImmutableList<IProjectInfo>.Empty, null!, semanticModel.Language, cache, languageService! )
    {
        // Runs after the chained constructor, so the given Roslyn solution replaces the one taken
        // from the document, which is null when the syntax tree has no document in that solution.
        this._roslynSolution = roslynSolution!;
    }

    /// <summary>
    /// Two contexts are equal when their symbols are, whatever their syntax node, document or
    /// projects; calls typed as QuickActionContext still use the base comparison, because that
    /// Equals is not virtual.
    /// </summary>
    public bool Equals(RoslynContext? other)
    {
        return other != null && SymbolEqualityComparer.Default.Equals(Symbol, other.Symbol);
    }

    public override bool Equals(object? obj)
    {
        if (obj is not RoslynContext other)
        {
            return false;
        }

        return this.Equals(other);
    }

    public override int GetHashCode()
    {
        return SymbolEqualityComparer.Default.GetHashCode(this.Symbol);
    }

    protected override QuickAction.QuickActionContext? GetDeclaringTypeContext()
    {
        // Gives null when the symbol has no containing type or the containing type's kind is not
        // NamedType, as for an error type.
        if (Symbol.ContainingType == null || Symbol.ContainingType.Kind != SymbolKind.NamedType)
        {
            return null;
        }

        // A partial type can have several declarations; only the first one in the same file path
        // as this node is used, so the current semantic model and document are reused, and no
        // declaration in that file gives null.
        var decl = Symbol.ContainingType.DeclaringSyntaxReferences.FirstOrDefault(
            r => r.SyntaxTree.FilePath == SyntaxNode.SyntaxTree.FilePath);

        if (decl == null)
        {
            return null;
        }

        // Uses the constructor without projects, so the declaring-type context has an empty
        // project list and its library checks return false.
        return new RoslynContext(Symbol.ContainingType, decl.GetSyntax(), _semanticModel, Document, Cache, _languageService);
    }

    protected override bool IsLibraryReferencedInProjectTarget(DependencySpec library, IProjectTargetInfo projectTarget)
    {
        // Looks up the target's Roslyn project id in the stored solution; a target whose project
        // is not found counts as not referencing the library.
        var roslynProject = _roslynSolution.GetProject(projectTarget.RoslynProjectId);

        if (roslynProject != null)
        {
            return roslynProject.IsLibraryReferenced(library);
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Delegates to RoslynCodeElement, so contexts are created only for symbols that a code element
    /// can represent.
    /// </summary>
    internal static bool IsSymbolSupported(ISymbol symbol)
    {
        return RoslynCodeElement.IsSymbolSupported(symbol);
    }
}
