using System;
using System.Collections.Generic;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.Services.AspectFramework;

namespace PostSharp.VisualStudio.SollaRen.Model.Aspects
{
    /// <summary>
    /// Finds the aspects and advices that apply to a declaration of a project.
    /// </summary>
    public interface IFindAspectReferences
    {
        IList<IAspectReference> FindAspectReferences( PsProjectTargetId projectId, string targetFullName );
    }

    /// <summary>
    /// A declaration of the source code that aspects enhance: where it stands in the buffer, its aspect references
    /// and the elements that the compiler generates for it (accessors, backing fields).
    /// </summary>
    public sealed class EnhancedCodeElement
    {
        public EnhancedCodeElement( DeclarationInfo declaration, TextBufferRange? location, string? displayName, IList<IAspectReference>? aspects )
        {
            this.Declaration = declaration;
            this.Location = location;
            this.DisplayName = displayName;
            this.Aspects = aspects ?? Array.Empty<IAspectReference>();
        }

        public DeclarationInfo Declaration { get; }

        /// <summary>Where the element stands in the buffer; null for a hidden element.</summary>
        public TextBufferRange? Location { get; }

        public string? DisplayName { get; }

        public IList<IAspectReference> Aspects { get; }

        public IList<EnhancedCodeElement> Children { get; } = new List<EnhancedCodeElement>();
    }
}
