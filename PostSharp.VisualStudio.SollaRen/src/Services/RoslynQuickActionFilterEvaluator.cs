/*
 * Decides whether a quick-action rule and its filters apply to the Roslyn code element held in a
 * RoslynContext. A rule first passes IsEligibleImpl, which checks target kind and attributes; then
 * each filter type has its own EvaluateAsync overload, answered from the context's symbol, syntax
 * node or language adapter. Most overloads finish synchronously and wrap a bool with ToValueTask.
 * Only the custom-attribute check awaits, because it may load the workspace and query the aspect
 * database of referenced projects. The two interface entry points cast the general
 * QuickActionContext to RoslynContext, so they need a Roslyn context. Type and attribute matching
 * compares full-name strings against the filter's sets.
 */
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.Settings.Utilities.ValueTaskConversion;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.Services.Language;
using PostSharp.VisualStudio.SollaRen.Services.QuickAction;
using PostSharp.VisualStudio.SollaRen.Services.QuickAction.Filters;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace PostSharp.VisualStudio.SollaRen.Services;


/// <summary>
/// Holds no per-call state; the only member set from outside is the imported workspace reference,
/// so every result depends only on the context and filter passed in.
/// </summary>
[Immutable]
[OwnExport( typeof(IQuickActionContextFilterEvaluator) )]
internal class RoslynQuickActionFilterEvaluator : QuickActionFilterEvaluator<RoslynContext>, IQuickActionContextFilterEvaluator
{
    /// <summary>
    /// Resolved with GetValueAsync only when a custom-attribute check gets past the symbol's own
    /// attributes.
    /// </summary>
    [ImportByReference( Required = true )]
    private AsyncRef<IWorkspaceInfo> WorkspaceInfo { get; set; }

    /// <summary>
    /// Targets are flag sets, and any shared bit passes: an element whose targets include Method
    /// passes a rule that accepts Method and Property, because the AND is nonzero. Both checks must
    /// pass.
    /// </summary>
    protected override bool IsEligibleImpl( RoslynContext context, IQuickActionRule rule )
    {
        if ( ( context.CodeElement.GetMulticastTargets() & rule.AcceptableTargets ) == 0 )
        {
            TraceUtility.TraceInformation( "    Invalid target." );
            return false;
        }

        if ( !RoslynMulticastComparer.CompareAttributes( rule.AcceptableAttributes, context.Symbol ) )
        {
            TraceUtility.TraceInformation( "     Invalid attributes." );
            return false;
        }

        return true;
    }

    /// <summary>
    /// Fields always pass; properties pass only when the language adapter reports an automatic
    /// accessor. Methods, parameters, types and every other kind fail.
    /// </summary>
    protected override ValueTask<bool> EvaluateAsync( RoslynContext context, FieldOrAutomaticPropertyFilter filter, CancellationToken cancellationToken )
        => ( context.Symbol.Kind switch
        {
            Microsoft.CodeAnalysis.SymbolKind.Field => true,
            Microsoft.CodeAnalysis.SymbolKind.Property => context.LanguageAdapter.HasAutoAccessor( (Microsoft.CodeAnalysis.IPropertySymbol) context.Symbol, cancellationToken ),
            _ => false
        } ).ToValueTask();

    /// <summary>
    /// Public, protected internal and internal members pass. Any other accessibility passes only
    /// for a method that explicitly implements an interface member.
    /// </summary>
    protected override ValueTask<bool> EvaluateAsync( RoslynContext context, BoundaryMemberFilter filter )
        => ( context.Symbol.DeclaredAccessibility switch
        {
            Microsoft.CodeAnalysis.Accessibility.Public or Microsoft.CodeAnalysis.Accessibility.ProtectedOrInternal or Microsoft.CodeAnalysis.Accessibility.Internal => true,
            _ => context.Symbol is Microsoft.CodeAnalysis.IMethodSymbol methodSymbol && methodSymbol.ExplicitInterfaceImplementations.Any() ? true : false
        } ).ToValueTask();

    /// <summary>
    /// Reads IsStatic directly, so any symbol kind can pass, not only members.
    /// </summary>
    protected override ValueTask<bool> EvaluateAsync( RoslynContext context, StaticMemberFilter filter )
        => ( (Microsoft.CodeAnalysis.ISymbol) context.Symbol ).IsStatic.ToValueTask();

    /// <summary>
    /// Symbols without a location type, such as methods or types, fail. A string field passes and
    /// an int field fails.
    /// </summary>
    protected override ValueTask<bool> EvaluateAsync( RoslynContext context, ReferenceTypeLocationFilter filter )
    {
        var locationType = GetLocationType( context.Symbol );

        if ( locationType == null )
        {
            return false.ToValueTask();
        }

        return locationType.IsReferenceType.ToValueTask();
    }

    /// <summary>
    /// Only fields, properties and parameters have a location type. Every other symbol gives null,
    /// which each caller turns into a failed filter.
    /// </summary>
    private static Microsoft.CodeAnalysis.ITypeSymbol? GetLocationType( Microsoft.CodeAnalysis.ISymbol member )
    {
        switch ( member )
        {
            case Microsoft.CodeAnalysis.IFieldSymbol field:
                return field.Type;
            case Microsoft.CodeAnalysis.IPropertySymbol property:
                return property.Type;
            case Microsoft.CodeAnalysis.IParameterSymbol parameter:
                return parameter.Type;
            default:
                return null;
        }
    }

    /// <summary>
    /// Non-methods fail. The first parameter whose RefKind is anything other than None (ref, out or
    /// in) makes the method pass.
    /// </summary>
    protected override ValueTask<bool> EvaluateAsync( RoslynContext context, HasByRefParameter filter )
    {
        if ( context.Symbol is not Microsoft.CodeAnalysis.IMethodSymbol methodSymbol )
        {
            return false.ToValueTask();
        }
        else
        {
            foreach ( var parameter in methodSymbol.Parameters )
            {
                if ( parameter.RefKind != Microsoft.CodeAnalysis.RefKind.None )
                {
                    return true.ToValueTask();
                }
            }

            return false.ToValueTask();
        }
    }

    /// <summary>
    /// Non-methods fail, so a void property getter is judged here only when the context symbol is
    /// the accessor method itself.
    /// </summary>
    protected override ValueTask<bool> EvaluateAsync( RoslynContext context, VoidReturnTypeFilter filter )
    {
        if ( context.Symbol is not Microsoft.CodeAnalysis.IMethodSymbol methodSymbol )
        {
            return false.ToValueTask();
        }
        else
        {
            return methodSymbol.ReturnsVoid.ToValueTask();
        }
    }

    /// <summary>
    /// Builds the name as namespace plus "." plus MetadataName, which keeps the generic arity: a
    /// List&lt;int&gt; field gives "System.Collections.Generic.List`1", and that exact string must
    /// be in the filter's set.
    /// </summary>
    protected override ValueTask<bool> EvaluateAsync( RoslynContext context, LocationTypeFilter filter )
    {
        var type = GetLocationType( context.Symbol );

        if ( type == null )
        {
            return false.ToValueTask();
        }

        // Types with no containing namespace fail before the name is built.
        if ( type.ContainingNamespace == null )
        {
            return false.ToValueTask();
        }

        return filter.Types.Contains( type.ContainingNamespace?.ToString() + "." + type.MetadataName ).ToValueTask();
    }

    /// <summary>
    /// Always passes inherited as true, so a match on the location type, any of its base classes or
    /// any of its interfaces is enough.
    /// </summary>
    protected override ValueTask<bool> EvaluateAsync( RoslynContext context, LocationBaseTypeFilter filter )
    {
        var type = GetLocationType( context.Symbol );

        if ( type == null )
        {
            return false.ToValueTask();
        }

        return IsAssignableTo( type, filter.Types, inherited: true ).ToValueTask();
    }

    /// <summary>
    /// Only fields, parameters and properties supply a name. Any other symbol gives null and fails
    /// without consulting the set.
    /// </summary>
    protected override ValueTask<bool> EvaluateAsync( RoslynContext context, LocationNameFilter filter )
    {
        string? name = context.Symbol.Kind switch
        {
            Microsoft.CodeAnalysis.SymbolKind.Field or Microsoft.CodeAnalysis.SymbolKind.Parameter or Microsoft.CodeAnalysis.SymbolKind.Property => context.Symbol.Name,
            _ => null
        };

        return ( name != null && filter.Names.Contains( name ) ).ToValueTask();
    }

    /// <summary>
    /// A property needs a SetMethod. Fields and parameters always pass, whatever their modifiers.
    /// </summary>
    protected override ValueTask<bool> EvaluateAsync( RoslynContext context, HasSetterFilter filter )
        => context.Symbol switch
        {
            Microsoft.CodeAnalysis.IPropertySymbol property => ( property.SetMethod != null ).ToValueTask(),
            Microsoft.CodeAnalysis.IFieldSymbol or Microsoft.CodeAnalysis.IParameterSymbol => true.ToValueTask(),
            _ => false.ToValueTask()
        };

    /// <summary>
    /// Any context kind other than Declaration fails at once, so the workspace and referenced
    /// assemblies are never touched for it.
    /// </summary>
    protected override ValueTask<bool> EvaluateAsync( RoslynContext context, CustomAttributeFilter filter, CancellationToken cancellationToken )
    {
        if ( context.ContextKind != QuickActionContextKind.Declaration )
        {
            return false.ToValueTask();
        }

        return this.CheckCustomAttributesAsync( context.Symbol, filter, context, cancellationToken );
    }

    /// <summary>
    /// Works on the syntax node rather than the symbol, so the language adapter decides what counts
    /// as an interface.
    /// </summary>
    protected override ValueTask<bool> EvaluateAsync( RoslynContext context, IsInterfaceFilter filter )
        => context.LanguageAdapter.IsInterface( context.SyntaxNode ).ToValueTask();

    /// <summary>
    /// Searches in two stages and returns on the first hit: the symbol's own attributes, each
    /// checked with its base classes, and then every referenced assembly. For an assembly, the
    /// aspect database of a matching PostSharp-referencing project is used when available;
    /// otherwise the assembly's own attributes are scanned.
    /// </summary>
    private async ValueTask<bool> CheckCustomAttributesAsync( Microsoft.CodeAnalysis.ISymbol symbol, CustomAttributeFilter filter, RoslynContext context, CancellationToken cancellationToken )
    {
        // First direct custom attributes.
        foreach ( var attributeData in symbol.GetAttributes() )
        {
            if ( attributeData.AttributeClass.IsCustomAttributeInList( filter.CustomAttributes ) )
            {
                return true;
            }
        }

        // The document's project supplies the metadata references that are walked below.
        var roslynProject = context.Document.Project;

        // Get the workspace.
        var workspaceInfo = await this.WorkspaceInfo.GetValueAsync();

        // References that resolve to a module or to nothing are dropped by OfType, so only
        // assembly symbols are examined.
        foreach ( var assembly in roslynProject.MetadataReferences.Select( r => context.Compilation.GetAssemblyOrModuleSymbol( r ) ).OfType<Microsoft.CodeAnalysis.IAssemblySymbol>() )
        {
            // Does not implement aspects.
            if ( filter.CustomAttributes.All( a => !a.StartsWith( "PostSharp." ) ) )
            {
                // Jumps to the attribute scan at the label, skipping the project lookup.
                goto next;
            }

            // If this is a PostSharp library, get the list of attributes it contains.
            var projectId = this.FindProjectId( assembly, context, workspaceInfo );

            if ( projectId.IsNull )
            {
                // Is not analyzed by PostSharp. We fallback to a direct check.
                goto next;
            }

            // A missing solution also yields null here and takes the first branch below.
            var project = workspaceInfo.Solution?.GetProjectTarget( projectId );

            // Only the last branch ends with continue. The empty null-project branch and the
            // tracing branch both fall through to the attribute scan at the label.
            if ( project == null )
            {
                // We did not find the project, we fallback to a direct check.
            }
            else if ( roslynProject.Solution.GetProject( project.RoslynProjectId )?.IsPostSharpReferenced() != true )
            {
                // This project does not reference any PostSharp library and so we don't need to look any further.
                TraceUtility.TraceInformation( $"    Skipping assembly '{assembly.Identity.Name}': does not reference PostSharp." );
            }
            else
            {
                // The aspect classes that the referenced project declares.
                var aspectReferences = await project.AspectFramework.GetAspectDatabase( project ).GetAspectClassesAsync( cancellationToken );

                // If the attribute contains at least one of the attribute full names.
                if ( aspectReferences == null )
                {
                    // With no aspect list, the assembly's attributes are scanned instead.
                    goto next;
                }

                // Matches the exact full name of each aspect class, without walking base classes.
                if ( aspectReferences.Any( reference => reference != null && filter.CustomAttributes.Contains( reference.FullName ) ) )
                {
                    return true;
                }

                // Once the database has been consulted without a hit, the attribute scan is
                // skipped for this assembly.
                continue;
            }

            // Reached by goto or by fall-through. Each attribute of the referenced assembly is
            // checked against the list, together with its base classes.
            next:
            var attributes = context.LanguageAdapter.GetAttributesFromReference( context.Compilation, assembly );

            // we fallback to a serial check
            foreach ( var attribute in attributes )
            {
                if ( attribute.AttributeClass.IsCustomAttributeInList( filter.CustomAttributes ) )
                {
                    return true;
                }
            }
        }

        // Neither the symbol nor any referenced assembly supplied a listed attribute.
        return false;
    }

    /// <summary>
    /// Maps a referenced assembly to a project by asking the current project for a resolved project
    /// reference with the assembly's identity name. It returns the default id, which callers test
    /// with IsNull, when the solution or current project is unknown or no such reference exists.
    /// </summary>
    private PsProjectTargetId FindProjectId( Microsoft.CodeAnalysis.IAssemblySymbol assembly, RoslynContext context, IWorkspaceInfo workspace )
    {
        var projectTarget = workspace.Solution?.GetProjectTarget( context.Document.Project.Id );

        if ( projectTarget != null && projectTarget.TryGetResolvedProjectReference( assembly.Identity.Name, out var assemblyReference ) )
        {
            return assemblyReference.ProjectId;
        }

        return default;
    }

    /// <summary>
    /// Whether the type, or with <paramref name="inherited"/> one of its base types or interfaces, has one of the
    /// given full names.
    /// </summary>
    private bool IsAssignableTo( Microsoft.CodeAnalysis.ITypeSymbol type, ISet<string> typeNames, bool inherited )
    {
        // The exact name at this level is always checked, whatever inherited says.
        if ( typeNames.Contains( type.GetFullName() ) )
        {
            return true;
        }

        // With inherited, the recursion climbs the BaseType chain, and every level also tests all
        // its interfaces. Example: C derives from B, B from A, and the names are {A}: C and B
        // miss, A hits, so the result is true. Without inherited, only the exact name counts.
        return inherited
               && ( ( type.BaseType != null && this.IsAssignableTo( type.BaseType, typeNames, true ) )
                    || type.AllInterfaces.Any( i => typeNames.Contains( i.GetFullName() ) ) );
    }

    /// <summary>
    /// Non-type symbols fail. The filter's Inherited flag decides whether ancestors and interfaces
    /// count.
    /// </summary>
    protected override ValueTask<bool> EvaluateAsync( RoslynContext context, BaseTypeFilter filter )
    {
        if ( context.Symbol is not Microsoft.CodeAnalysis.ITypeSymbol typeSymbol )
        {
            return false.ToValueTask();
        }

        return this.IsAssignableTo( typeSymbol, filter.BaseTypes, inherited: filter.Inherited ).ToValueTask();
    }

    /// <summary>
    /// The cast throws if the context is not a RoslynContext.
    /// </summary>
    ValueTask<bool> IQuickActionContextFilterEvaluator.IsEligibleAsync( QuickActionContext context, IQuickActionRule rule, CancellationToken cancellationToken )
        => this.IsEligibleAsync( (RoslynContext) context, rule, cancellationToken );

    /// <summary>
    /// Calls base.EvaluateAsync with the general filter type and the same unchecked cast.
    /// </summary>
    public ValueTask<bool> EvaluateFilterAsync( QuickActionContext context, IQuickActionFilter filter, CancellationToken cancellationToken ) => base.EvaluateAsync( (RoslynContext) context, filter, cancellationToken );


    /// <summary>
    /// Passes for get and set accessor methods, not for the property symbol itself, which is not an
    /// IMethodSymbol.
    /// </summary>
    protected override ValueTask<bool> EvaluateAsync( RoslynContext context, PropertyAccessorFilter filter )
    {
        if ( context.Symbol is not Microsoft.CodeAnalysis.IMethodSymbol methodSymbol )
        {
            return false.ToValueTask();
        }
        else
        {
            switch ( methodSymbol.MethodKind )
            {
                case Microsoft.CodeAnalysis.MethodKind.PropertyGet or Microsoft.CodeAnalysis.MethodKind.PropertySet:
                    return true.ToValueTask();

                default:
                    return false.ToValueTask();
            }
        }
    }

    /// <summary>
    /// Any symbol kind is accepted, so abstract types pass as well as abstract members.
    /// </summary>
    protected override ValueTask<bool> EvaluateAsync( RoslynContext context, IsAbstractFilter filter, CancellationToken cancellationToken )
        => context.Symbol.IsAbstract.ToValueTask();
}

/// <summary>
/// Shared attribute matcher used both for the symbol's own attributes and for attributes read from
/// referenced assemblies.
/// </summary>
internal static class QuickActionSymbolExtensions
{
    /// <summary>Whether the attribute class, or one of its base classes, is one of the listed attributes.</summary>
    public static bool IsCustomAttributeInList( this Microsoft.CodeAnalysis.INamedTypeSymbol? attributeClass, ISet<string> customAttributes )
    {
        // Walks from the attribute class up through its base classes. Example: attribute D derives
        // from C and the list holds C, so D misses and C hits. A null class, such as an unresolved
        // attribute, never enters the loop and gives false.
        for ( var type = attributeClass; type != null; type = type.BaseType )
        {
            if ( customAttributes.Contains( type.GetFullName() ) )
            {
                return true;
            }
        }

        return false;
    }
}
