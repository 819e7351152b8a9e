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

    public LanguageAdapter LanguageAdapter => ((RoslynCodeElement) CodeElement).LanguageAdapter;

    public bool Equals(RoslynContext? other)
    {
        // Equality rests on the symbol alone, so two contexts over the same symbol are equal even
        // if their syntax nodes or documents differ.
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
        // Must use the same comparer as Equals so that equal contexts hash alike.
        return SymbolEqualityComparer.Default.GetHashCode(this.Symbol);
    }

    protected override QuickAction.QuickActionContext? GetDeclaringTypeContext()
    {
        if (Symbol.ContainingType == null || Symbol.ContainingType.Kind != SymbolKind.NamedType)
        {
            return null;
        }

        // Only the part of a partial type declared in the same file as this node is used; a type
        // declared only in other files yields no declaring context.
        var decl = Symbol.ContainingType.DeclaringSyntaxReferences.FirstOrDefault(
            r => r.SyntaxTree.FilePath == SyntaxNode.SyntaxTree.FilePath);

        if (decl == null)
        {
            return null;
        }

        // The declaring type context reuses this context's semantic model, document, cache and
        // language service.
        return new RoslynContext(Symbol.ContainingType, decl.GetSyntax(), _semanticModel, Document, Cache, _languageService);
    }

    protected override bool IsLibraryReferencedInProjectTarget(DependencySpec library, IProjectTargetInfo projectTarget)
    {
        // A target whose project is not found in the solution counts as not referencing the
        // library.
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

    internal static bool IsSymbolSupported(ISymbol symbol)
    {
        return RoslynCodeElement.IsSymbolSupported(symbol);
    }
}
