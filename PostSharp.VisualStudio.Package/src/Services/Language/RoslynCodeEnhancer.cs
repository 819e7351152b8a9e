/*
 * Base for enhancers that rewrite a Roslyn Solution from a code-enhancement specification;
 * subclasses supply Title and RewriteAsync, and read the specification and its element through the
 * protected properties.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.Services.Language;
using PostSharp.VisualStudio.Abstractions.Services.Language.TransformationSpecs;
using System.Threading;
using System.Threading.Tasks;
using Solution = Microsoft.CodeAnalysis.Solution;

namespace PostSharp.VisualStudio.Package.Services.Language;

[Immutable]
public abstract class RoslynCodeEnhancer<T>(T specification) : IRoslynCodeEnhancer
    where T : ICodeEnhancementSpec
{
    public abstract string Title { get; }

    public abstract ValueTask<Solution> RewriteAsync( Solution solution, CancellationToken cancellationToken );

    [Reference] protected T Specification { get; } = specification;

    /// <summary>
    /// The cast through object lets the spec's CodeElement convert to RoslynCodeElement;
    /// construction throws InvalidCastException if the element is any other non-null type.
    /// </summary>
    [Reference] private protected RoslynCodeElement CodeElement { get; } = (RoslynCodeElement)(object)specification.CodeElement;
}
