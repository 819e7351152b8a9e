/*
 * Finds the declaration whose name is under a caret position in a Roslyn document and wraps it in
 * a RoslynContext. A caller passes either a Document, which is looked up in the workspace's
 * current solution, or a RoslynDocumentInfo plus a text view whose caret gives the position. Both
 * routes lead to the private Create. That method finds the declaring node at the caret and checks
 * that the caret sits on that node's single-line identifier. It then resolves the symbol, and
 * CreateContext filters by project file extension and by symbol support. Most failures return null
 * after a trace message, while a document without a project throws.
 */
#nullable enable

using System;
using Microsoft.CodeAnalysis;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.Services.Language;
using PostSharp.VisualStudio.SollaRen.Services.Language;
using PostSharp.VisualStudio.SollaRen.Services.QuickAction;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Text.Editor;

namespace PostSharp.VisualStudio.SollaRen.Services;

[Immutable]
[OwnExport]
internal class RoslynContextFactory : AsyncInitializedObject, IQuickActionContextFactory
{
    [Import]
    [Reference]
    private IWorkspaceInfo WorkspaceInfo { get; set; }

    [Import]
    [Reference]
    private ILanguageService LanguageService { get; set; }

    /// <summary>
    /// The extension is lowercased before lookup, so "App.CSPROJ" matches, while other project
    /// kinds such as ".fsproj" never get a context.
    /// </summary>
    private static readonly string[] _supportedProjectFileExtensions = {".csproj", ".vbproj"};

    /// <summary>
    /// Unlike CreateContext, this builds a context with no document, project-type or symbol-support
    /// checks, and uses whatever language service the caller passes.
    /// </summary>
    internal static RoslynContext CreateContextNonUI([Required] ISymbol? symbol, [Required] SemanticModel model, [Required] SyntaxNode syntaxNode, QuickActionEvaluationCache? cache, ILanguageService? languageService, Solution? roslynSolution)
    {
        return new RoslynContext(symbol, syntaxNode, model, cache, languageService, roslynSolution);
    }

    /// <summary>
    /// Two gates run in order, the project file kind and then symbol support, and either one
    /// failing yields null. The imported LanguageService, not a caller-supplied one, goes into the
    /// context.
    /// </summary>
    private RoslynContext? CreateContext([Required] ISymbol? symbol, [Required] SyntaxNode syntaxNode, [Required] SemanticModel semanticModel, [Required] Document document, [Required] ImmutableList<IProjectInfo> projects,
        [Required] ISolutionInfo solution, [Required] string language, QuickActionEvaluationCache? cache)
    {
        if (!IsDocumentSupported(document))
            return null;
        if (!RoslynContext.IsSymbolSupported(symbol))
            return null;
        return new RoslynContext(symbol, syntaxNode, semanticModel, document, projects, solution, language, cache, LanguageService);
    }

    /// <summary>
    /// A null Project throws rather than returning false. A project with a missing or empty file
    /// path, or one with invalid path characters, is simply unsupported. Example:
    /// "C:\src\Lib.VbProj" gives ".vbproj", which is true.
    /// </summary>
    private bool IsDocumentSupported(Document document)
    {
        if (document.Project == null)
            throw new InvalidOperationException("Cannot determine if document is supported: document.Project is null");

        if (string.IsNullOrEmpty(document.Project.FilePath))
            return false;

        if (!IsValidPath(document.Project.FilePath)) //VS in memory solution paths cause an error in Path.GetExtension
            return false;

        string extension = Path.GetExtension(document.Project.FilePath).ToLower();
        return _supportedProjectFileExtensions.Contains(extension);
    }

    private static bool IsValidPath(string fileName)
    {
        // IndexOfAny returns -1 only when none of the invalid characters occur, which keeps
        // Path.GetExtension from seeing them.
        return fileName.IndexOfAny(Path.GetInvalidPathChars()) == -1;
    }

    public RoslynContext? Create(Document document, SemanticModel semanticModel, SyntaxNode syntaxRoot, Location caretLocation, QuickActionEvaluationCache? cache, CancellationToken cancellationToken)
    {
        // The solution may be null, and then documentContext is null too, so both a missing
        // solution and an unknown document end in the same traced null.
        var currentSolution = WorkspaceInfo.Solution;
        var documentContext = currentSolution?.GetRoslynDocumentContext(document);
        
        if (documentContext == null)
        {
            TraceUtility.TraceInformation("Cannot get document context.");
            return null;
        }

        return Create(documentContext, semanticModel, syntaxRoot, caretLocation, cache, cancellationToken);
    }

    /// <summary>
    /// Whether the document of the view is one whose declarations get contexts.
    /// </summary>
    public bool CanCreateForCurrentCaretPosition(IWpfTextView view, RoslynDocumentInfo documentContext)
        => documentContext != null && IsDocumentSupported(documentContext.RoslynDocument);

    /// <summary>
    /// The context of the declaration whose name is under the caret of the view, or null.
    /// </summary>
    public async Task<QuickActionContext?> CreateForCurrentCaretPositionAsync(IWpfTextView view, RoslynDocumentInfo documentContext, QuickActionEvaluationCache? cache, CancellationToken cancellationToken)
    {
        // This is an absolute character offset into the view's buffer, and it later becomes a
        // zero-length span in the syntax tree.
        var caretPosition = view.Caret.Position.BufferPosition.Position;
        var semanticModel = await documentContext.RoslynDocument.GetSemanticModelAsync(cancellationToken);
        var syntaxRoot = await documentContext.RoslynDocument.GetSyntaxRootAsync(cancellationToken);

        // These return null without a trace, unlike the other failure paths.
        if (semanticModel == null || syntaxRoot == null)
        {
            return null;
        }

        var caretLocation = Location.Create(syntaxRoot.SyntaxTree, new Microsoft.CodeAnalysis.Text.TextSpan(caretPosition, 0));

        return Create(documentContext, semanticModel, syntaxRoot, caretLocation, cache, cancellationToken);
    }

    /// <summary>
    /// documentContext must be non-null because it is dereferenced with ! at the end. The public
    /// Create checks it, and the async entry point dereferences it before calling.
    /// </summary>
    private RoslynContext? Create(RoslynDocumentInfo? documentContext, SemanticModel semanticModel, SyntaxNode syntaxRoot, Location caretLocation, QuickActionEvaluationCache? cache, CancellationToken cancellationToken)
    {
        var declaringNode = GetDeclaringNode(syntaxRoot, caretLocation);
        if (declaringNode == null)
        {
            TraceUtility.TraceInformation("  no declaringNode");
            return null;
        }

        var identifierLocation = LanguageService.GetLanguageAdapter(semanticModel.SyntaxTree).GetIdentifierLocation(declaringNode);
        if (identifierLocation == null)
        {
            TraceUtility.TraceInformation("  no identifierLocation");
            return null;
        }

        // Requires the caret to be on the declaration's name, not just anywhere inside its body.
        if (!IsPositionInsideRange(caretLocation, identifierLocation.GetLineSpan().Span))
        {
            TraceUtility.TraceInformation("  not inside range");
            return null;
        }

        var declaringSymbol = GetSymbol(semanticModel, declaringNode, cancellationToken);
        if (declaringSymbol == null)
        {
            TraceUtility.TraceInformation("  no declaringSymbol");
            return null;
        }

        return CreateContext(declaringSymbol, declaringNode, semanticModel, documentContext!.RoslynDocument, documentContext.RelatedProjects, documentContext.Solution, documentContext.Language, cache);
    }

    private ISymbol? GetSymbol(SemanticModel semanticModel, SyntaxNode declaringNode, CancellationToken cancellationToken)
    {
        // The adapter for the tree's language maps the declaring node to its declared symbol.
        ISymbol? symbol = LanguageService.GetLanguageAdapter(semanticModel.SyntaxTree).ToSymbol(declaringNode, semanticModel, false, cancellationToken);
        if (symbol == null)
        {
            TraceUtility.TraceInformation("  no symbol");
            return null;
        }

        return symbol;
    }

    private bool IsPositionInsideRange(Location location, Microsoft.CodeAnalysis.Text.LinePositionSpan range)
    {
        // Both endpoints must be on one line, since the check below compares only character
        // columns within a single line.
        if (location == null)
            return false;

        var positionSpan = location.GetLineSpan().Span;
        if (positionSpan.Start.Line != positionSpan.End.Line)
        {
            TraceUtility.TraceInformation("  multiline position");
            return false;
        }

        if (range.Start.Line != range.End.Line)
        {
            TraceUtility.TraceInformation("  multiline range");
            return false;
        }

        var (line, character) = (positionSpan.Start.Line, positionSpan.Start.Character);
        if (line != range.Start.Line || character < range.Start.Character || character > range.End.Character)
        {
            TraceUtility.TraceInformation("  caret not inside code element name");
            return false;
        }

        return true;
    }

    private SyntaxNode? GetDeclaringNode(SyntaxNode syntaxRoot, Location? syntaxNodeLocation)
    {
        if (syntaxRoot == null)
            return null;

        if (syntaxNodeLocation == null)
            return null;

        SyntaxNode node;
        try
        {
            // With both flags false, trivia is not searched and ties do not resolve to the
            // innermost node. FindNode throws ArgumentOutOfRangeException when the span lies
            // outside the root's full span, which the catch below turns into null.
            node = syntaxRoot.FindNode(syntaxNodeLocation.SourceSpan, false, false);
        }
        catch (ArgumentOutOfRangeException)
        {
            TraceUtility.TraceInformation("  bufferPosition out of current syntax range");
            return null;
        }

        // The language adapter walks from the found node to the declaration it belongs to, and
        // returns null when there is none it can use.
        var declaringNode = LanguageService.GetLanguageAdapter(node.SyntaxTree).GetDeclaringNode(node);
        if (declaringNode == null)
        {
            TraceUtility.TraceInformation("  no usable declaring node");
            return null;
        }

        return declaringNode;
    }
}
