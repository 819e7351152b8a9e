using Microsoft.CodeAnalysis;
using PostSharp.VisualStudio.Abstractions.Model.Collections;
using PostSharp.VisualStudio.Package.Services.ProjectSystem;
using System.Collections.Concurrent;

namespace PostSharp.VisualStudio.Package.Services.ProjectSystem;

/// <summary>
/// Thread-safe collection of <see cref="PsProjectTargetInfo"/> items, indexed by <see cref="Microsoft.CodeAnalysis.ProjectId"/>.
/// </summary>
public class ProjectTargetInfoByRoslynIdCollection : ConcurrentKeyedCollection<ProjectId, PsProjectTargetInfo>
{
    /// <summary>
    /// Keyed by the Roslyn project id, so each id holds at most one target.
    /// </summary>
    protected override ProjectId GetKeyForItem(PsProjectTargetInfo item) => item.RoslynProjectId;
}
