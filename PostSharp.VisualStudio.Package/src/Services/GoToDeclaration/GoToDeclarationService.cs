/*
 * Resolves a DeclarationInfo description of a code element to a Roslyn symbol in the current
 * Visual Studio solution, then either navigates to it or reports whether navigation is possible.
 * The project is picked by assembly name. The containing type is looked up by a metadata name
 * built from the declaration. Members are then filtered by symbol kind, by name and, for overloads
 * and indexers, by an ordinal signature comparison. The async paths wait for the workspace and
 * compilation. The synchronous check never waits and returns false when either is not ready yet.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.VisualStudio.LanguageServices;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Abstractions.Services;
using PostSharp.VisualStudio.Abstractions.Services.Language;

namespace PostSharp.VisualStudio.Package.Services.GoToDeclaration;

[Immutable]
[OwnExport( typeof(IGoToDeclarationService) )]
internal class GoToDeclarationService : IGoToDeclarationService
{
    /// <summary>
    /// Both imports resolve lazily; Workspace.Value is read only after WhenAvailableAsync or an
    /// IsAvailable check, so GetProject depends on callers ensuring availability first.
    /// </summary>
    [Import] private AsyncRef<VisualStudioWorkspace> Workspace { get; set; }
    [Import] private AsyncRef<IVisualStudioWorkspaceService> WorkspaceService { get; set; }

    public async Task<bool> GoToDeclarationAsync( DeclarationInfo declaration, CancellationToken cancellationToken )
    {
        // Must complete before GetProject, which reads Workspace.Value synchronously.
        await this.Workspace.WhenAvailableAsync( cancellationToken );
        var project = this.GetProject( declaration );

        if ( project == null )
            return false;

        var symbol = await this.TryGetSymbolAsync( declaration, project, cancellationToken );

        if ( symbol == null )
            return false;

        var vsWorkspace = await this.Workspace.GetValueAsync( cancellationToken );
        var workspaceService = await this.WorkspaceService.GetValueAsync( cancellationToken );

        return await workspaceService.TryGoToDefinitionAsync( vsWorkspace, symbol, project, cancellationToken );
    }

    public bool IsGoToDeclarationAvailable( DeclarationInfo declaration )
    {
        // Unlike the async variant, this does not wait; an unloaded workspace simply reports
        // navigation as unavailable.
        if ( !this.Workspace.IsAvailable )
            return false;

        var project = this.GetProject( declaration );

        if ( project == null )
            return false;

        // TryGetCompilation only yields a compilation Roslyn has already built, so this check
        // stays cheap but returns false until one exists.
        if ( !project.TryGetCompilation( out Compilation? compilation ) )
            return false;

        var symbol = this.TryGetSymbol( declaration, compilation );

        return symbol != null;
    }

    public async Task<bool> IsGoToDeclarationAvailableAsync( DeclarationInfo declaration,
        CancellationToken cancellationToken )
    {
        await this.Workspace.WhenAvailableAsync( cancellationToken );

        var project = this.GetProject( declaration );

        if ( project == null )
            return false;

        var symbol = await this.TryGetSymbolAsync( declaration, project, cancellationToken );

        return symbol != null;
    }

    private Project? GetProject( DeclarationInfo declaration )
    {
        var solution = this.Workspace.Value.CurrentSolution;

        if ( solution == null )
        {
            TraceUtility.TraceInformation( "No current solution." );

            return null;
        }

        // Projects are matched by comparing the project's assembly name with the declaration's
        // assembly full name; if several projects match, the first one wins.
        return solution.Projects.FirstOrDefault( p => p.AssemblyName == declaration.Assembly.FullName );
    }

    private async Task<ISymbol?> TryGetSymbolAsync( DeclarationInfo declaration, Project project,
        CancellationToken cancellationToken )
    {
        try
        {
            var compilation = await project.GetCompilationAsync( cancellationToken );

            if ( compilation == null )
                return null;

            return this.TryGetSymbol( declaration, compilation );
        }
        catch ( OperationCanceledException )
        {
            return null;
        }
    }

    private ISymbol? TryGetSymbol( DeclarationInfo declaration, Compilation compilation )
    {
        if ( !this.TryGetSymbol( declaration, compilation, out var declarationSymbol ) )
            return null;

        return declarationSymbol;
    }

    private bool TryGetSymbol( DeclarationInfo declaration, Compilation compilation,
        out ISymbol? symbol )
    {
        // Each cast assumes the runtime type of the declaration matches its Kind; a mismatch
        // throws InvalidCastException rather than returning false.
        switch ( declaration.Kind )
        {
            case DeclarationKind.Constructor:
            case DeclarationKind.Destructor:
            case DeclarationKind.Method:
            case DeclarationKind.Operator:
                return TryGetSymbol( (MethodDeclarationInfo) declaration, compilation, out symbol );

            case DeclarationKind.Type:
                return TryGetSymbol( (TypeDeclarationInfo) declaration, compilation, out symbol );

            case DeclarationKind.Property:
                return TryGetSymbol( (PropertyDeclarationInfo) declaration, compilation, out symbol );

            case DeclarationKind.Event:
                // Events and fields are found by name only, taking the first member of the
                // requested symbol type.
                return TryGetSymbol<IEventSymbol>( (EventDeclarationInfo) declaration, compilation, out symbol );

            case DeclarationKind.Field:
                return TryGetSymbol<IFieldSymbol>( (FieldDeclarationInfo) declaration, compilation, out symbol );

            case DeclarationKind.Parameter:
                return this.TryGetSymbol( (ParameterDeclarationInfo) declaration, compilation, out symbol );

            default:
                symbol = null;

                return false;
        }
    }

    private bool TryGetSymbol( ParameterDeclarationInfo declaration, Compilation compilation,
        out ISymbol? parameterSymbol )
    {
        parameterSymbol = null;
        // Only parameters whose parent is a method declaration are resolved; any other parent
        // yields false.
        if ( declaration.Parent is not MethodDeclarationInfo methodDeclaration )
            return false;

        if ( !TryGetSymbol( methodDeclaration, compilation, out var methodSymbol ) )
            return false;

        if ( methodSymbol is not IMethodSymbol method )
            return false;

        // Matches the parameter by name; SingleOrDefault would throw if more than one parameter
        // had that name.
        parameterSymbol = method.Parameters.SingleOrDefault( s => s.Name == declaration.ParameterName );

        if ( parameterSymbol == null )
            return false;

        return true;
    }

    private static bool TryGetSymbol<TSymbol>( MemberDeclarationInfo declaration, Compilation compilation,
        out ISymbol? symbol ) where TSymbol : ISymbol
    {
        symbol = null;

        // The member's Parent is cast to a type declaration, so members must hang directly under a
        // type.
        var type = compilation.GetTypeByMetadataName( GetTypeName( (TypeDeclarationInfo) declaration.Parent ) );

        if ( type == null )
            return false;

        // GetMembers looks up plain names, so a generic suffix is dropped first, e.g. "Map<T>"
        // becomes "Map".
        var members = type.GetMembers( StripGenericParameters( declaration.MemberName ) )
            .OfType<TSymbol>();

        symbol = members.FirstOrDefault();

        return symbol != null;
    }

    private static bool TryGetSymbol( PropertyDeclarationInfo declaration, Compilation compilation,
        out ISymbol? symbol )
    {
        symbol = null;

        var type = compilation.GetTypeByMetadataName( GetTypeName( declaration.DeclaringType ) );

        if ( type == null )
            return false;

        // Roslyn names C# indexers "this[]", so a C# property with parameters is looked up under
        // that name; other languages use the declared member name.
        var propertyName = compilation.Language.Equals( "C#" ) && declaration.ParameterCount > 0
            ? "this[]" : declaration.MemberName;

        var properties = type.GetMembers( propertyName ).OfType<IPropertySymbol>();

        // Indexers can be overloaded under one name, so they are narrowed by signature; plain
        // properties take the first name match.
        if ( declaration.ParameterCount > 0 )
        {
            properties = properties.Where( m => HasSameSignatures( m, declaration ) );
        }

        symbol = properties.FirstOrDefault();

        return symbol != null;
    }

    private static bool TryGetSymbol( MethodDeclarationInfo declaration, Compilation compilation,
        out ISymbol? symbol )
    {
        symbol = null;

        var type = compilation.GetTypeByMetadataName( GetTypeName( declaration.DeclaringType ) );

        if ( type == null )
            return false;

        var actualMemberName = StripGenericParameters( declaration.MemberName );
        // Explicit interface implementations are looked up under the interface name, a dot and the
        // member name, e.g. InterfaceName "I" with "M" gives "I.M".
        if ( !string.IsNullOrEmpty( declaration.InterfaceName ) )
            actualMemberName = declaration.InterfaceName + "." + actualMemberName;

        // The signature filter separates overloads sharing the same name.
        var methods =
            type.GetMembers( actualMemberName )
                .OfType<IMethodSymbol>()
                .Where( x => HasSameSignatures( x, declaration ) );

        symbol = methods.FirstOrDefault();

        return symbol != null;
    }

    /// <summary>
    /// Exact ordinal equality of the declaration's FullName with the name the extension produces
    /// for the symbol; both must use the same format to match.
    /// </summary>
    private static bool HasSameSignatures( ISymbol symbol, DeclarationInfo declaration ) =>
        declaration.FullName.Equals( symbol.GetDeclarationInfoName(), System.StringComparison.Ordinal );

    private static string StripGenericParameters( string memberName )
    {
        var genericIndex = memberName.IndexOf( '<' );

        // Requires '<' after at least one character, so "Map<T>" (index 3) becomes "Map" while a
        // name starting with '<' is kept whole.
        if ( genericIndex > 0 )
            return memberName.Substring( 0, genericIndex );

        return memberName;
    }

    private static bool TryGetSymbol( TypeDeclarationInfo declaration, Compilation compilation,
        out ISymbol? symbol )
    {
        // Types need no member filtering; the metadata name alone identifies them.
        symbol = compilation.GetTypeByMetadataName( GetTypeName( declaration ) );

        return symbol != null;
    }

    /// <summary>
    /// Builds the metadata name of the type, which looks like:
    /// Full.Namespace.OuterType+NestedType`3
    /// </summary>
    private static string GetTypeName( TypeDeclarationInfo declaration )
    {
        // Each dot-separated part of TypeName is a nesting level and is joined with '+' below.
        var nameParts = declaration.TypeName.Split( '.' );

        var result = new StringBuilder();

        if ( declaration.Namespace != null )
        {
            result.AppendFormat( declaration.Namespace );
            result.AppendFormat( "." );
        }

        var isFirstNamePart = true;

        foreach ( var namePart in nameParts )
        {
            if ( !isFirstNamePart )
                result.Append( '+' );
            else
                isFirstNamePart = false;

            var genericIndex = namePart.IndexOf( '<' );

            if ( genericIndex > 0 )
            {
                // Arity is the comma count plus one, e.g. "Pair<A, B>" has one comma, giving
                // "Pair`2"; with namespace "N" and TypeName "Outer.Pair<A, B>" the result is
                // "N.Outer+Pair`2".
                var genericParametersCount = namePart.Substring( genericIndex ).Count( c => c == ',' ) + 1;
                result.AppendFormat( "{0}`{1}", namePart.Substring( 0, genericIndex ), genericParametersCount );
            }
            else
            {
                result.Append( namePart );
            }
        }

        return result.ToString();
    }
}
