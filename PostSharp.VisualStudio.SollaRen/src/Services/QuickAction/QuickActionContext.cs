/*
 * Describes a code element chosen for a quick action, and decides whether a library is referenced
 * by the projects it targets. Subclasses supply the declaring-type context and the check for a
 * single project target. The base class walks the target projects, then each project's targets,
 * and stops at the first target that reports the library. The declaring-type context is built
 * lazily on first read and then reused. Equality and hashing use the declaration kind, the context
 * kind and the element's full name compared ordinally.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.Services.Dependencies;
using PostSharp.VisualStudio.Abstractions.Services.Language;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction;

/// <summary>
/// Represents the context of a selected symbol.
/// </summary>
[Immutable]
public abstract class QuickActionContext : IEquatable<QuickActionContext>
{
    /// <summary>
    /// Holds the projects this context targets; TargetProjects reads it for every kind except
    /// Solution.
    /// </summary>
    [Reference]
    private readonly ImmutableList<IProjectInfo> _projects;

    private readonly ISolutionInfo _solution;
    /// <summary>
    /// Created in the parameterless constructor so that every constructor chain gets it; with the
    /// default Lazy mode, GetDeclaringTypeContext runs at most once, on the first read of
    /// DeclaringTypeContext.
    /// </summary>
    private readonly Lazy<QuickActionContext?> _declaringTypeContext;

    protected abstract QuickActionContext? GetDeclaringTypeContext();

    protected abstract bool IsLibraryReferencedInProjectTarget(DependencySpec library, IProjectTargetInfo projectTarget);

    public ICodeElement? CodeElement { get; }

    public QuickActionContextKind ContextKind { get; }

    public IEnumerable<IProjectInfo> TargetProjects
    {
        get
        {
            // Solution kind enumerates every project of the solution, while any other kind
            // enumerates only the projects given to the constructor; as an iterator, the choice is
            // made when enumeration starts.
            if (this.ContextKind == QuickActionContextKind.Solution)
            {
                foreach (var project in this._solution.Projects)
                {
                    yield return project;
                }
            }
            else
            {
                foreach (var project in this._projects)
                {
                    yield return project;
                }
            }
        }
    }

    public string? Language { get; }

    public QuickActionEvaluationCache Cache { get; }

    public QuickActionContext? DeclaringTypeContext => this._declaringTypeContext.Value;

    /// <summary>
    /// Chains to the parameterless constructor first so the lazy declaring-type context exists;
    /// every context built through here has Declaration kind.
    /// </summary>
    protected QuickActionContext([Required] ICodeElement codeElement, QuickActionEvaluationCache cache)
        : this()
    {
        this.Cache = cache;
        CodeElement = codeElement;
        this.ContextKind = QuickActionContextKind.Declaration;
    }

    protected QuickActionContext( [Required] ICodeElement codeElement, QuickActionEvaluationCache cache, ImmutableList<IProjectInfo> projects, ISolutionInfo solution, string? language )
        : this( codeElement, cache )
    {
        this._projects = projects;
        this._solution = solution;
        this.Language = language;
    }

    protected QuickActionContext()
    {
        this._declaringTypeContext = new Lazy<QuickActionContext?>(this.GetDeclaringTypeContext);
    }

    public bool Equals(QuickActionContext? other)
    {
        if (other is null)
        {
            return false;
        }

        // Kinds are compared before the null check, so two contexts with no code element and the
        // same context kind still reach the next test and are unequal.
        if (this.CodeElement?.DeclarationKind != other.CodeElement?.DeclarationKind || this.ContextKind != other.ContextKind)
        {
            return false;
        }

        if (this.CodeElement is null || other.CodeElement is null)
        {
            return false;
        }

        return this.CodeElement.FullName.Equals(other.CodeElement.FullName, StringComparison.Ordinal);
    }

    public override bool Equals(object? obj)
    {
        if (obj == null)
        {
            return false;
        }
        
        if (obj is not QuickActionContext other)
        {
            return false;
        }

        return this.Equals(other);
    }

    public override int GetHashCode()
    {
        // Combines the same values that Equals compares, so equal contexts hash equally; with no
        // code element, for example, the result is (17*23 + 0)*23 plus the context kind's hash,
        // that is 8993 plus that hash.
        var hash = 17;
        hash = (hash * 23) + (this.CodeElement?.DeclarationKind.GetHashCode() ?? 0);
        hash = (hash * 23) + this.ContextKind.GetHashCode();
        
        if (this.CodeElement != null)
        {
            hash = (hash * 23) + this.CodeElement.FullName.GetHashCode();    
        }
        
        return hash;
    }

    private bool IsLibraryReferencedByAnyTarget(DependencySpec library, IProjectInfo project)
    {
        return project.Targets.Any(
            t => this.IsLibraryReferencedInProjectTarget(library, t));
    }

    /// <summary>
    /// True when any target of any target project references the library; with no target projects
    /// it returns false without calling the subclass.
    /// </summary>
    public bool IsLibraryReferencedByAnyTargetProject(DependencySpec library)
    {
        return this.TargetProjects.Any(p => this.IsLibraryReferencedByAnyTarget(library, p));
    }
}
