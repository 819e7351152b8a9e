/*
 * Converts Roslyn file spans into one-based text ranges and records visible and hidden code
 * elements through the base builder. The project target and aspect-reference finder given at
 * construction go with every element. The syntax walker calls these overloads with spans it takes
 * from declaration tokens.
 */
using Microsoft.CodeAnalysis;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.Services.Language;
using PostSharp.VisualStudio.SollaRen.Model.Aspects;

namespace PostSharp.VisualStudio.SollaRen.Services.Language
{
    [Aggregatable, Freezable]
    class RoslynEnhancedCodeElementsBuilder : EnhancedCodeElementsBuilder
    {
        private PsProjectTargetId _projectTargetId;

        /// <summary>
        /// [Reference] marks the finder as a shared object, not a child aggregated under this
        /// builder.
        /// </summary>
        [Reference]
        private readonly IFindAspectReferences _aspectReferencesFinder;

        public RoslynEnhancedCodeElementsBuilder( IFindAspectReferences aspectReferencesFinder, PsProjectTargetId projectTargetId )
        {
            this._aspectReferencesFinder = aspectReferencesFinder;
            this._projectTargetId = projectTargetId;
        }

        /// <summary>
        /// Records a visible element without a display name or semantic; both are passed as null.
        /// </summary>
        public void AddElement(FileLinePositionSpan elementSpan, string declarationInfoFullName)
        {
            AddElement(
                declarationInfoFullName,
                null,
                null,
                ToTextBufferRange(elementSpan),
                false,
                _projectTargetId,
                _aspectReferencesFinder,
                null);
        }

        public void AddElement(FileLinePositionSpan elementSpan, string declarationInfoFullName, string displayName, string semantic)
        {
            AddElement(
                declarationInfoFullName,
                semantic,
                displayName,
                ToTextBufferRange(elementSpan),
                false,
                _projectTargetId,
                _aspectReferencesFinder,
                null);
        }

        /// <summary>
        /// A hidden element is linked to its parent only through the parent's declaration-info name
        /// string.
        /// </summary>
        public void AddHiddenElement(FileLinePositionSpan elementSpan, string declarationInfoFullName, string parentDeclarationInfoFullName, string displayName, string semantic)
        {
            AddHiddenElement(
                declarationInfoFullName,
                parentDeclarationInfoFullName,
                ToTextBufferRange(elementSpan),
                semantic,
                displayName,
                _projectTargetId,
                _aspectReferencesFinder);
        }

        TextBufferRange ToTextBufferRange(FileLinePositionSpan span)
        {
            return new TextBufferRange(
                span.StartLinePosition.Line + 1,
                span.StartLinePosition.Character + 1,
                span.EndLinePosition.Character + 1);
        }
    }
}
