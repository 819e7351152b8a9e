using System.Collections.Generic;
using JetBrains.Annotations;

using PostSharp.VisualStudio.Abstractions.Services.AspectFramework;
using PostSharp.VisualStudio.Abstractions.Services.Language;
using PostSharp.VisualStudio.SollaRen.Model.Aspects;

namespace PostSharp.VisualStudio.SollaRen.Model.CodeLens
{
    /// <summary>
    /// Data container for a CodeLens annotation for an <see cref="AspectInfo"/>.
    /// </summary>
    internal class CodeLensDataPointInfo
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="isAspectDefinition">True if this instance represents an Aspect definition, false if it represents an Aspect usage.</param>
        /// <param name="joinPoints">A list of <see cref="JoinPointInfo"/>.</param>
        /// <param name="annotations">The set of <see cref="IAspectAnnotation"/> that represents an Aspect.</param>
        public CodeLensDataPointInfo( bool isAspectDefinition, IEnumerable<JoinPointInfo>  joinPoints, IEnumerable<AnnotationInfo> annotations, LanguageAdapter languageAdapter)
        {
            IsAspectDefinition = isAspectDefinition;
            this.JoinPoints = joinPoints;
            // The sequence is stored as given and never copied or enumerated here, so a lazy query
            // is re-evaluated on every read.
            Annotations = annotations;
            // The adapter is kept with the data so the annotation can be rendered in the language
            // of the source it came from.
            LanguageAdapter = languageAdapter;
        }


        /// <summary>
        /// Gets a value indicating whether this is an Aspect definition (true) or an Aspect usage (false).
        /// </summary>
        public bool IsAspectDefinition { get; }

        /// <summary>
        /// Gets the list of <see cref="JoinPointInfo"/>.
        /// </summary>
        public IEnumerable<JoinPointInfo>  JoinPoints { get; }
        /// <summary>
        /// Gets the list of <see cref="IAspectAnnotation"/>.
        /// </summary>
        [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
        public IEnumerable<AnnotationInfo>  Annotations { get; }

        /// <summary>
        /// Gets the language adapter supplied by the caller; this class never checks it for null.
        /// </summary>
        public LanguageAdapter LanguageAdapter { get; }
    }
}
