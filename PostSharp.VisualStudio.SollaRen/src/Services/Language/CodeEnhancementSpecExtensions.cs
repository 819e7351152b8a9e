/*
 * Turns an enhancement spec into its code enhancer by asking the language adapter of the spec's
 * code element for a rewriter.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Patterns.Contracts;
using PostSharp.VisualStudio.Abstractions.Services.Language;
using PostSharp.VisualStudio.Abstractions.Services.Language.TransformationSpecs;

namespace PostSharp.VisualStudio.SollaRen.Services.Language
{
    internal static class CodeEnhancementSpecExtensions
    {
        public static async ValueTask<ICodeEnhancer> CreateRewriterAsync(
            [Required] this ICodeEnhancementSpec spec,
            CancellationToken cancellationToken)
        {
            // A spec without a code element has no language adapter to ask, so this throws instead
            // of continuing.
            if (spec.CodeElement == null)
                throw new InvalidOperationException("Cannot use this method when spec.CodeElement is null.");

            var rewriter = await spec.CodeElement.LanguageAdapter.GetRewriterAsync(spec, cancellationToken);
            return rewriter;
        }
    }
}
