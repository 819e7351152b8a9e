using System.Threading;
using Microsoft.CodeAnalysis;
using PostSharp.VisualStudio.SollaRen.Services.QuickAction;

namespace PostSharp.VisualStudio.SollaRen.Services;

/// <summary>
/// Makes the context of the declaration whose name is under the caret.
/// </summary>
internal interface IQuickActionContextFactory
{
    /// <returns>Null when the caret is not on the name of a supported declaration.</returns>
    RoslynContext? Create( Document document, SemanticModel semanticModel, SyntaxNode syntaxRoot, Location caretLocation, QuickActionEvaluationCache? cache, CancellationToken cancellationToken );
}
