/*
 * Bundles a Roslyn document with its solution, the projects it relates to and its language name
 * into one immutable record. The constructor is internal and its contracts reject null arguments.
 */
using System.Collections.Immutable;
using Microsoft.CodeAnalysis;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;

namespace PostSharp.VisualStudio.SollaRen.Services;

/// <summary>
/// Represents an entity in the document model.
/// </summary>
[Immutable]
public sealed class RoslynDocumentInfo
{
    internal RoslynDocumentInfo( [Required] Document roslynDocument, [Required] ImmutableList<IProjectInfo> relatedProjects, [Required] ISolutionInfo solution, [Required] string language )
    {
        this.RoslynDocument = roslynDocument;
        this.RelatedProjects = relatedProjects;
        this.Solution = solution;
        this.Language = language;
    }

    /// <summary>
    /// The reference marker makes the immutable model treat these projects as links to objects held
    /// elsewhere, not as children owned by this document.
    /// </summary>
    [Reference]
    public ImmutableList<IProjectInfo> RelatedProjects { get; }

    public ISolutionInfo Solution { get; }
    
    public string Language { get; }

    public Document RoslynDocument { get; }
}
