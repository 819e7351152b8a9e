/*
 * Adapts Metalama's per-project aspect database services to the Visual Studio aspect explorer
 * model. Both queries walk every project in the current solution: they get the Metalama service
 * provider, its IAspectDatabaseService and a Roslyn compilation, and skip any project where one is
 * missing after logging it. Roslyn symbols returned by Metalama are turned into a chain of
 * DeclarationInfo objects (assembly, namespace, type, member, parameter) by mutually recursive
 * Get…DeclarationInfo methods. InitializeAsync hooks each compiler service provider as it
 * registers, so its change events are re-raised through this object's two events. Services that
 * only speak the first contract have their results wrapped into the second contract's shape.
 */
using Metalama.Backstage.Diagnostics;
using Microsoft.CodeAnalysis;
using Microsoft.VisualStudio.LanguageServices;
using Microsoft.VisualStudio.Shell;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.Services.AspectFramework;
using PostSharp.VisualStudio.Abstractions.Services.Language;
using PostSharp.VisualStudio.Abstractions.Services.ProjectSystem;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Immutable;
using Metalama.Framework.DesignTime.Contracts.AspectExplorer;
using PostSharp.VisualStudio.Metalama.Preview;
using MetalamaAspectDatabase2 = Metalama.Framework.DesignTime.Contracts.AspectExplorer.IAspectDatabaseService2;
using PostSharp.VisualStudio.Metalama.Utilities;
using ICompilerServiceProvider = Metalama.Framework.DesignTime.Contracts.EntryPoint.ICompilerServiceProvider;
using CSharp = Microsoft.CodeAnalysis.CSharp;
using Microsoft.VisualStudio.Threading;
using System.Runtime.CompilerServices;

namespace PostSharp.VisualStudio.Metalama.AspectExplorer;

/// <summary>
/// Both imported properties are dereferenced without null checks, so they must be populated before
/// InitializeAsync or either query runs.
/// </summary>
[OwnExport]
internal class MetalamaAspectDatabase : AsyncInitializedObject, IAspectDatabase
{
    /// <summary>
    /// Taken from the static Backstage service factory when the object is built. Calls use `?.Log`,
    /// so when a level property returns null the interpolated message is never formatted.
    /// </summary>
    private readonly ILogger _logger = global::Metalama.Backstage.Extensibility.BackstageServiceFactory.ServiceProvider.GetLoggerFactory().GetLogger( nameof(MetalamaAspectDatabase) );

    [Import]
    private MetalamaServiceProvider MetalamaServiceProvider { get; set; }

    [Import]
    private WorkspaceProvider WorkspaceProvider { get; set; }

    /// <summary>
    /// Subscribes before completing base initialization. Without this subscription,
    /// AspectClassesChanged and AspectInstancesChanged would never be raised.
    /// </summary>
    protected override Task InitializeAsync( CancellationToken cancellationToken )
    {
        MetalamaServiceProvider.ConsumerEntryPoint.ObserveOnServiceProviderRegistered( this.OnCompilerServiceProviderRegistered );

        return base.InitializeAsync( cancellationToken );
    }

    /// <summary>
    /// Concatenates the aspect classes of all projects without removing duplicates, so a class
    /// reported by several projects appears once per project. Projects lacking a service provider,
    /// aspect database service or compilation contribute nothing and are only logged.
    /// </summary>
    public async Task<IEnumerable<TypeDeclarationInfo>> GetAspectClassesAsync( CancellationToken cancellationToken )
    {
        var workspace = await WorkspaceProvider.GetFinalWorkspaceAsync( cancellationToken );

        var result = new List<TypeDeclarationInfo>();

        foreach ( var project in workspace.CurrentSolution.Projects )
        {
            var serviceProvider = await this.MetalamaServiceProvider.GetServiceProviderAsync( project, cancellationToken );

            if ( serviceProvider is null )
            {
                _logger.Info?.Log( $"No Metalama service provider for project {project.Name}." );

                continue;
            }

            var projectAspectDatabase = serviceProvider.GetServiceSafe<IAspectDatabaseService>();

            if ( projectAspectDatabase is null )
            {
                _logger.Warning?.Log( $"IAspectDatabaseService not available for project {project.Name}." );

                continue;
            }

            var compilation = await project.GetCompilationAsync( cancellationToken );

            if ( compilation is null )
            {
                _logger.Warning?.Log( $"Could not get compilation for project {project.Name}." );

                continue;
            }

            // Each returned symbol goes through GetTypeDeclarationInfo, which also looks up the
            // owning project to build the assembly's target id.
            foreach ( var aspectClass in await projectAspectDatabase.GetAspectClassesAsync( compilation, cancellationToken ) )
            {
                result.Add( this.GetTypeDeclarationInfo( aspectClass, workspace ) );
            }
        }

        return result;
    }

    /// <summary>
    /// Prefers the second service contract and falls back to the first, so callers always receive
    /// IAspectExplorerAspectInstance values. Results come back through a one-element array rather
    /// than an out parameter, because async methods cannot declare out parameters.
    /// </summary>
    private static async Task<IEnumerable<IAspectExplorerAspectInstance>> GetAspectInstancesAsync( IAspectDatabaseService service, Compilation compilation, INamedTypeSymbol aspectClass, CancellationToken cancellationToken )
    {
        if ( service is MetalamaAspectDatabase2 service2 )
        {
            // Slot 0 is filled by the service before its task completes, and it is read only after
            // the await.
            var instances = new IEnumerable<IAspectExplorerAspectInstance>[1];

            await service2.GetAspectInstancesAsync( compilation, aspectClass, instances, cancellationToken );

            return instances[0];
        }
        else
        {
            var p = new IEnumerable<AspectExplorerAspectInstance>[1];

            await service.GetAspectInstancesAsync( compilation, aspectClass, p, cancellationToken );

            // Select is lazy, so each legacy instance is converted only when the caller enumerates
            // the result.
            return p[0].Select( ToContractAspectInstance );
        }
    }

    /// <summary>
    /// Copies target and kind unchanged and converts transformations eagerly into an array, so the
    /// record holds no deferred query.
    /// </summary>
    internal static IAspectExplorerAspectInstance ToContractAspectInstance( AspectExplorerAspectInstance aspectInstance )
        => new AspectExplorerAspectInstance2( aspectInstance.TargetDeclaration, aspectInstance.TargetDeclarationKind, aspectInstance.Transformations.Select( ToContractTransformation ).ToArray() );

    /// <summary>
    /// The first contract carries no transformed declaration or file path, so both become null. As
    /// a result, no preview command is ever built for transformations that come from a legacy
    /// service.
    /// </summary>
    internal static IAspectExplorerAspectTransformation ToContractTransformation( AspectExplorerAspectTransformation transformation )
        => new AspectExplorerAspectTransformation2( transformation.TargetDeclaration, transformation.TargetDeclarationKind, transformation.Description, null, null );

    /// <summary>
    /// For each project whose compilation resolves the requested class to a symbol from the same
    /// assembly, asks Metalama for its instances and converts each instance and its transformations
    /// into UI model objects. The per-project conversion runs on the main thread.
    /// </summary>
    public async Task<IEnumerable<IAspectInstance>> GetAspectInstancesAsync( TypeDeclarationInfo aspectClass, CancellationToken cancellationToken )
    {
        // With Metalama, a given aspect class could belong to different projects. We get aspect instances for all
        // projects, which means that we return an aspect instance for each possible combination of projects where the
        // aspect class is an aspect class and where it's an aspect instance. This is likely a bug in our implementation.

        var workspace = await WorkspaceProvider.GetFinalWorkspaceAsync( cancellationToken );

        // Accumulates across projects; instances are not deduplicated.
        var result = new List<AspectInstance>();

        foreach ( var project in workspace.CurrentSolution.Projects )
        {
            var serviceProvider = await this.MetalamaServiceProvider.GetServiceProviderAsync( project, cancellationToken ).ConfigureAwait( false );

            if ( serviceProvider is null )
            {
                _logger.Info?.Log( $"No Metalama service provider for project {project.Name}." );

                continue;
            }

            var projectAspectDatabase = serviceProvider.GetServiceSafe<IAspectDatabaseService>();

            if ( projectAspectDatabase is null )
            {
                _logger.Warning?.Log( $"IAspectDatabaseService not available for project {project.Name}." );

                continue;
            }

            var compilation = await project.GetCompilationAsync( cancellationToken ).ConfigureAwait( false );

            if ( compilation is null )
            {
                _logger.Warning?.Log( $"Could not get compilation for project {project.Name}." );

                continue;
            }

            // Nested classes arrive with a dotted TypeName built by GetNestedClassName, but
            // GetTypeByMetadataName expects "+" for nesting, so the path is walked one member at a
            // time. Example: Namespace "N" and TypeName "Outer.Inner" look up "N.Outer", then its
            // type member "Inner" with arity 0, so only non-generic nested types match. A missing
            // link leaves null.
            INamedTypeSymbol? ResolveAspectClassSymbol()
            {
                if ( aspectClass.TypeName.Contains( "." ) )
                {
                    var parts = aspectClass.TypeName.Split( '.' );

                    var typeSymbol = compilation.GetTypeByMetadataName( aspectClass.Namespace + "." + parts[0] );

                    for ( var i = 1; i < parts.Length; i++ )
                    {
                        if ( typeSymbol is null )
                        {
                            break;
                        }

                        typeSymbol = typeSymbol.GetTypeMembers( parts[i], 0 ).FirstOrDefault();
                    }

                    return typeSymbol;
                }

                // Non-nested types are found directly by their full metadata name.
                return compilation.GetTypeByMetadataName( aspectClass.FullName );
            }

            var aspectClassSymbol = ResolveAspectClassSymbol();

            if ( aspectClassSymbol is null )
            {
                _logger.Warning?.Log( $"Could not find aspect class symbol for {aspectClass} in project {project.Name}." );
                continue;
            }

            // A type with the same name may come from another assembly visible to this project.
            // Only the symbol from the assembly recorded in aspectClass is accepted; the
            // null-forgiving operators assume both assemblies are set.
            if ( aspectClassSymbol.ContainingAssembly!.Name != aspectClass.Assembly!.Name )
            {
                _logger.Trace?.Log( $"Found aspect class {aspectClassSymbol} is not from the assembly {aspectClass.Assembly.Name}." );
                continue;
            }

            // Resolved against this project's own service and compilation, so the instances
            // describe declarations of this project.
            var aspectInstances = await GetAspectInstancesAsync( projectAspectDatabase, compilation, aspectClassSymbol, cancellationToken );

            // One command object is shared by every preview built for this project's
            // transformations.
            var previewCommand = new OpenPreviewMenuCommand();

            // Switching to the UI thread here because some operations we do after GetAspectInstancesAsync require it.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync( cancellationToken );

            // Built once from the resolved symbol and shared by every instance found in this
            // project.
            var typeDeclarationInfo = this.GetTypeDeclarationInfo( aspectClassSymbol, workspace );

            foreach ( var aspectInstance in aspectInstances )
            {
                // The instance target keeps its reported kind, so a Return kind becomes a
                // pseudo-parameter of the method.
                var declarationInfo = this.GetDeclarationInfo( compilation, aspectInstance.TargetDeclaration, aspectInstance.TargetDeclarationKind, workspace );

                // Each transformation passes the caller's aspectClass unchanged. A preview command
                // exists only when the transformation names a transformed declaration; that
                // declaration is converted with kind None. The boolean is true when no syntax tree
                // of this compilation has the transformation's file path.
                var transformations = aspectInstance.Transformations
                    .Select( t => new AspectTransformation(
                        GetDeclarationInfo( compilation, t.TargetDeclaration, t.TargetDeclarationKind, workspace ),
                        aspectClass,
                        t.Description,
                        t.TransformedDeclaration == null
                            ? null
                            : new TransformationPreviewCommand(
                                GetDeclarationInfo( compilation, t.TransformedDeclaration, AspectExplorerDeclarationKind.None, workspace ),
                                t.FilePath!,
                                !compilation.SyntaxTrees.Any( tree => tree.FilePath == t.FilePath ),
                                previewCommand,
                                project
                            )
                    ) )
                    .ToArray();

                // The aspect class, the target and its transformations together form one explorer
                // entry.
                result.Add( new AspectInstance( typeDeclarationInfo, declarationInfo, transformations ) );
            }
        }

        return result;
    }

    [return: NotNullIfNotNull( nameof( symbol ) )]
    private DeclarationInfo? GetDeclarationInfo( Compilation compilation, ISymbol? symbol, AspectExplorerDeclarationKind declarationKind, Workspace workspace )
    {
        if ( declarationKind == AspectExplorerDeclarationKind.Return )
        {
            var methodDeclarationInfo = (MethodDeclarationInfo)this.GetDeclarationInfo( compilation, symbol, AspectExplorerDeclarationKind.None, workspace );

            return new ParameterDeclarationInfo(
                $"{symbol.GetDeclarationInfoName()}@return",
                "return",
                methodDeclarationInfo );
        }

        // Symbol kinds not listed here, such as locals or type parameters, throw
        // NotImplementedException instead of returning a placeholder.
        return symbol switch
        {
            null => null,
            IAssemblySymbol assemblySymbol => this.GetAssemblyDeclarationInfo( assemblySymbol, workspace ),
            INamespaceSymbol namespaceSymbol => this.GetNamespaceDeclarationInfo( compilation, namespaceSymbol, workspace ),
            INamedTypeSymbol namedTypeSymbol => this.GetTypeDeclarationInfo( namedTypeSymbol, workspace ),
            IMethodSymbol methodSymbol => this.GetMethodDeclarationInfo( compilation, methodSymbol, workspace ),
            IPropertySymbol propertySymbol => this.GetPropertyDeclarationInfo( propertySymbol, workspace ),
            IEventSymbol eventSymbol => this.GetEventDeclarationInfo( eventSymbol, workspace ),
            IFieldSymbol fieldSymbol => this.GetFieldDeclarationInfo( fieldSymbol, workspace ),
            IParameterSymbol parameterSymbol => this.GetParameterDeclarationInfo( compilation, parameterSymbol, workspace ),
            _ => throw new NotImplementedException( $"Unexpected symbol type '{symbol.GetType()}'." ),
        };
    }

    /// <summary>
    /// Links the parameter to its method info when the container is a method. Indexer parameters,
    /// whose containing symbol is a property, get a null method.
    /// </summary>
    private ParameterDeclarationInfo GetParameterDeclarationInfo( Compilation compilation, IParameterSymbol parameter, Workspace workspace )
    {
        var methodDeclarationInfo = (parameter.ContainingSymbol as IMethodSymbol)
            is { } method
                ? this.GetMethodDeclarationInfo( compilation, method, workspace )
                : null;

        return new ParameterDeclarationInfo(
            parameter.GetDeclarationInfoName(),
            parameter.Name,
            methodDeclarationInfo );
    }

    /// <summary>
    /// For an auto-property backing field, AssociatedSymbol is the property, so the field info
    /// points at it. For other fields the link is null.
    /// </summary>
    private FieldDeclarationInfo GetFieldDeclarationInfo( IFieldSymbol field, Workspace workspace )
    {
        var propertyDeclarationInfo = (field.AssociatedSymbol as IPropertySymbol)
            is { } property
                ? this.GetPropertyDeclarationInfo( property, workspace )
                : null;

        return new FieldDeclarationInfo(
            field.GetDeclarationInfoName(),
            field.Name,
            this.GetTypeDeclarationInfo( field.ContainingType, workspace ),
            propertyDeclarationInfo );
    }

    /// <summary>
    /// Only the first explicit interface implementation is recorded, as the identity name of that
    /// interface type.
    /// </summary>
    private EventDeclarationInfo GetEventDeclarationInfo( IEventSymbol @event, Workspace workspace )
    {
        var explicitInterfaceImplementationTypeName = @event.ExplicitInterfaceImplementations.FirstOrDefault()?.ContainingType.GetDeclarationInfoName();

        return new EventDeclarationInfo(
            @event.GetDeclarationInfoName(),
            @event.Name,
            explicitInterfaceImplementationTypeName,
            this.GetTypeDeclarationInfo( @event.ContainingType, workspace ) );
    }

    /// <summary>
    /// Parameter types exist only for indexers and use the short error-message display form, e.g.
    /// "int". Ordinary properties get an empty array.
    /// </summary>
    private PropertyDeclarationInfo GetPropertyDeclarationInfo( IPropertySymbol property, Workspace workspace )
    {
        var parameterTypeNames = property.Parameters.Select( p => p.Type.ToDisplayString( SymbolDisplayFormat.CSharpShortErrorMessageFormat ) ).ToArray();

        var explicitInterfaceImplementationTypeName = property.ExplicitInterfaceImplementations.FirstOrDefault()?.ContainingType.GetDeclarationInfoName();

        return new PropertyDeclarationInfo(
            property.GetDeclarationInfoName(),
            property.Name,
            explicitInterfaceImplementationTypeName,
            parameterTypeNames,
            this.GetTypeDeclarationInfo( property.ContainingType, workspace ) );
    }

    private MethodDeclarationInfo GetMethodDeclarationInfo( Compilation compilation, IMethodSymbol method, Workspace workspace )
    {
        // Maps Roslyn method kinds to explorer categories: static constructors count as
        // constructors, and destructors and explicit implementations count as ordinary methods.
        // Any other kind, such as local functions or lambdas, throws.
        var declarationKind = method.MethodKind switch
        {
            MethodKind.Constructor or MethodKind.SharedConstructor => DeclarationKind.Constructor,
            MethodKind.PropertyGet or MethodKind.PropertySet or MethodKind.EventAdd or MethodKind.EventRemove => DeclarationKind.Accessor,
            MethodKind.Ordinary or MethodKind.ExplicitInterfaceImplementation or MethodKind.Destructor => DeclarationKind.Method,
            MethodKind.UserDefinedOperator or MethodKind.Conversion => DeclarationKind.Operator,
            _ => throw new NotImplementedException( $"Unexpected method kind {method.MethodKind}." )
        };

        // Explicit implementations carry the interface name in their symbol name. For example,
        // "System.IDisposable.Dispose" becomes "Dispose".
        var methodName = method.Name.Contains( '.' ) ? method.Name.Split( '.' ).Last() : method.Name;

        var explicitInterfaceImplementationTypeName = method.ExplicitInterfaceImplementations.FirstOrDefault()?.ContainingType.GetDeclarationInfoName();

        var parameterTypeNames = method.Parameters.Select( p => p.Type.ToDisplayString( SymbolDisplayFormat.CSharpShortErrorMessageFormat ) ).ToArray();

        var methodType = this.GetTypeDeclarationInfo( method.ContainingType, workspace );

        switch ( declarationKind )
        {
            case DeclarationKind.Accessor:
                // AssociatedSymbol is the property or event that owns the accessor. Converting it
                // links the accessor to its parent member info.
                var associatedPropertyDeclarationInfo = GetDeclarationInfo( compilation, method.AssociatedSymbol, AspectExplorerDeclarationKind.None, workspace ) as MemberDeclarationInfo;

                var accessorSemantic = method.MethodKind switch
                {
                    MethodKind.EventRemove => AccessorSemantic.EventRemove,
                    MethodKind.EventAdd => AccessorSemantic.EventAdd,
                    MethodKind.PropertyGet => AccessorSemantic.Get,
                    MethodKind.PropertySet => AccessorSemantic.Set,
                    _ => throw new NotImplementedException( $"Unexpected accessor kind {method.MethodKind}." )
                };

                return new AccessorDeclarationInfo(
                    method.GetDeclarationInfoName(),
                    methodName,
                    explicitInterfaceImplementationTypeName,
                    parameterTypeNames,
                    associatedPropertyDeclarationInfo,
                    methodType,
                    accessorSemantic );

            // IsStatic separates a static constructor from an instance one. No explicit-interface
            // name is passed for constructors.
            case DeclarationKind.Constructor:
                return new ConstructorDeclarationInfo(
                    method.GetDeclarationInfoName(),
                    methodName,
                    parameterTypeNames,
                    method.IsStatic,
                    methodType );

            case DeclarationKind.Operator:

                // https://learn.microsoft.com/dotnet/standard/design-guidelines/operator-overloads
                var ps = method.Parameters;
                // GetOperatorKind maps both op_UnaryPlus and op_Addition to PlusToken, and
                // likewise for minus. A single parameter therefore means the unary form; every
                // other token is unambiguous on its own.
                var isUnaryOp = ps.Length == 1;

                // Metadata names that map to none of the listed kinds throw rather than falling
                // back to a generic operator.
                var operatorSemantic = CSharp.SyntaxFacts.GetOperatorKind( method.Name ) switch
                {
                    CSharp.SyntaxKind.PlusToken => isUnaryOp ? OperatorSemantic.UnaryPlus : OperatorSemantic.Addition,
                    CSharp.SyntaxKind.MinusToken => isUnaryOp ? OperatorSemantic.UnaryNegation : OperatorSemantic.Subtraction,
                    CSharp.SyntaxKind.AsteriskToken => OperatorSemantic.Multiplication,
                    CSharp.SyntaxKind.SlashToken => OperatorSemantic.Division,
                    CSharp.SyntaxKind.PercentToken => OperatorSemantic.Modulus,
                    CSharp.SyntaxKind.AmpersandToken => OperatorSemantic.LogicalAnd,
                    CSharp.SyntaxKind.BarToken => OperatorSemantic.LogicalOr,
                    CSharp.SyntaxKind.CaretToken => OperatorSemantic.ExclusiveOr,
                    CSharp.SyntaxKind.ExclamationToken => OperatorSemantic.LogicalNot,
                    CSharp.SyntaxKind.TildeToken => OperatorSemantic.OnesComplement,
                    CSharp.SyntaxKind.LessThanLessThanToken => OperatorSemantic.LeftShift,
                    CSharp.SyntaxKind.GreaterThanGreaterThanToken => OperatorSemantic.RightShift,
                    CSharp.SyntaxKind.AmpersandAmpersandToken => OperatorSemantic.ConditionalAnd,
                    CSharp.SyntaxKind.BarBarToken => OperatorSemantic.ConditionalOr,
                    CSharp.SyntaxKind.PlusPlusToken => OperatorSemantic.Increment,
                    CSharp.SyntaxKind.MinusMinusToken => OperatorSemantic.Decrement,
                    CSharp.SyntaxKind.TrueKeyword => OperatorSemantic.True,
                    CSharp.SyntaxKind.FalseKeyword => OperatorSemantic.False,
                    CSharp.SyntaxKind.EqualsEqualsToken => OperatorSemantic.Equal,
                    CSharp.SyntaxKind.ExclamationEqualsToken => OperatorSemantic.NotEqual,
                    CSharp.SyntaxKind.LessThanToken => OperatorSemantic.LessThan,
                    CSharp.SyntaxKind.GreaterThanToken => OperatorSemantic.GreaterThan,
                    CSharp.SyntaxKind.LessThanEqualsToken => OperatorSemantic.LessThanOrEqual,
                    CSharp.SyntaxKind.GreaterThanEqualsToken => OperatorSemantic.GreaterThanOrEqual,
                    CSharp.SyntaxKind.PlusEqualsToken => OperatorSemantic.AdditionAssignment,
                    CSharp.SyntaxKind.MinusEqualsToken => OperatorSemantic.SubtractionAssignment,
                    CSharp.SyntaxKind.AsteriskEqualsToken => OperatorSemantic.MultiplicationAssignment,
                    CSharp.SyntaxKind.SlashEqualsToken => OperatorSemantic.DivisionAssignment,
                    CSharp.SyntaxKind.PercentEqualsToken => OperatorSemantic.ModulusAssignment,
                    CSharp.SyntaxKind.AmpersandEqualsToken => OperatorSemantic.AndAssignment,
                    CSharp.SyntaxKind.BarEqualsToken => OperatorSemantic.OrAssignment,
                    CSharp.SyntaxKind.CaretEqualsToken => OperatorSemantic.ExclusiveOrAssignment,
                    CSharp.SyntaxKind.LessThanLessThanEqualsToken => OperatorSemantic.LeftShiftAssignment,
                    CSharp.SyntaxKind.GreaterThanGreaterThanEqualsToken => OperatorSemantic.RightShiftAssignment,
                    CSharp.SyntaxKind.ExplicitKeyword => OperatorSemantic.ExplicitConversionOperator,
                    CSharp.SyntaxKind.ImplicitKeyword => OperatorSemantic.ImplicitConversionOperator,
                    _ => throw new NotImplementedException( $"Unexpected operator name {method.Name}." )
                };

                // Conversion operators are told apart by their target type.
                var isConversionOperator = operatorSemantic is OperatorSemantic.ExplicitConversionOperator or OperatorSemantic.ImplicitConversionOperator;
                // This records the target type's metadata simple name. For example, an implicit
                // conversion to int records "Int32", while every other operator records null.
                var operatorReturnType = isConversionOperator ? method.ReturnType.Name : null;

                return new OperatorDeclarationInfo(
                    method.GetDeclarationInfoName(),
                    methodName,
                    explicitInterfaceImplementationTypeName,
                    parameterTypeNames,
                    methodType,
                    operatorSemantic,
                    operatorReturnType );

            // Covers the Method category, which includes destructors and explicit implementations,
            // and passes the kind through unchanged.
            default:
                return new MethodDeclarationInfo(
                    declarationKind,
                    method.GetDeclarationInfoName(),
                    methodName,
                    explicitInterfaceImplementationTypeName,
                    parameterTypeNames,
                    methodType );
        }
    }

    /// <summary>
    /// Type identity combines the namespace, a dotted nesting path and the containing assembly's
    /// info. For example, Inner declared in Outer yields "Outer.Inner", the same form that
    /// ResolveAspectClassSymbol splits on '.'.
    /// </summary>
    private TypeDeclarationInfo GetTypeDeclarationInfo( INamedTypeSymbol namedType, Workspace workspace )
    {
        // We need association to capture nested types appropriately.
        string GetNestedClassName( INamedTypeSymbol type )
        {
            if ( type.ContainingType == null )
            {
                return type.Name;
            }

            return GetNestedClassName( type.ContainingType ) + "." + type.Name;
        }

        return new TypeDeclarationInfo(
            namedType.GetDeclarationInfoName(),
            namedType.ContainingNamespace.GetDeclarationInfoName(),
            GetNestedClassName( namedType ),
            this.GetAssemblyDeclarationInfo( namedType.ContainingAssembly, workspace ) );
    }

    /// <summary>
    /// The global namespace gets a fixed display label. The namespace is attributed to the
    /// compilation's own assembly, whichever assembly the symbol came from.
    /// </summary>
    private NamespaceDeclarationInfo GetNamespaceDeclarationInfo( Compilation compilation, INamespaceSymbol @namespace, Workspace workspace )
        => new(
            @namespace.IsGlobalNamespace ? "<Global Namespace>" : @namespace.GetDeclarationInfoName(),
            this.GetAssemblyDeclarationInfo( compilation.Assembly, workspace ) );

    /// <summary>
    /// Looks for the solution project that produces this assembly. When one exists, the target id
    /// is built from its Visual Studio hierarchy, which requires the workspace to be a
    /// VisualStudioWorkspace or the cast throws. Assemblies without a project, such as metadata
    /// references, get a default target id.
    /// </summary>
    private AssemblyDeclarationInfo GetAssemblyDeclarationInfo( IAssemblySymbol assembly, Workspace workspace )
    {
        PsProjectTargetId targetId;
        {
            if ( workspace.CurrentSolution.GetProject( assembly, default ) is { } project )
            {
                targetId = new PsProjectTargetId( new PsProjectId( ((VisualStudioWorkspace)workspace).GetHierarchy( project.Id ) ), null );
            }
            else
            {
                targetId = default;
            }
        }

        return new AssemblyDeclarationInfo( assembly.Name, targetId );
    }

    /// <summary>
    /// Providers that offer no IAspectDatabaseService are ignored. Otherwise both of its change
    /// events are forwarded through this object.
    /// </summary>
    private void OnCompilerServiceProviderRegistered( ICompilerServiceProvider serviceProvider )
    {
        if ( serviceProvider.GetServiceSafe<IAspectDatabaseService>() is { } aspectDatabaseService )
        {
            aspectDatabaseService.AspectClassesChanged += this.OnAspectClassesChanged;
            aspectDatabaseService.AspectInstancesChanged += this.OnAspectInstancesChanged;
        }
    }

    public event Action<string?>? AspectClassesChanged;

    /// <summary>
    /// The assembly name is passed through as received and may be null.
    /// </summary>
    private void OnAspectClassesChanged( string? assemblyName ) => this.AspectClassesChanged?.Invoke( assemblyName );

    public event Action<string?>? AspectInstancesChanged;

    private void OnAspectInstancesChanged( string? assemblyName ) => this.AspectInstancesChanged?.Invoke( assemblyName );

    void IAspectDatabase.Reset()
    {
        // We already update the database as we load projects.
    }

    /// <summary>
    /// Gives the same dotted nesting path as GetNestedClassName inside GetTypeDeclarationInfo, but
    /// static and reachable from other code. For example, Inner declared in Outer gives
    /// "Outer.Inner", without the namespace.
    /// </summary>
    internal static string GetFullNestedTypeName( INamedTypeSymbol type )
    {
        // We need association to capture nested types appropriately.
        if ( type.ContainingType == null )
        {
            return type.Name;
        }

        return GetFullNestedTypeName( type.ContainingType ) + "." + type.Name;
    }

    /// <summary>
    /// Implements the second instance contract for results converted from the first contract.
    /// Transformations are marked as a child of the instance.
    /// </summary>
    [Immutable]
    private record AspectExplorerAspectInstance2(
        ISymbol TargetDeclaration,
        AspectExplorerDeclarationKind TargetDeclarationKind,
        [property: Child] IAspectExplorerAspectTransformation[] Transformations ) : IAspectExplorerAspectInstance;

    /// <summary>
    /// Implements the second transformation contract. When built by ToContractTransformation,
    /// TransformedDeclaration and FilePath are always null.
    /// </summary>
    [Immutable]
    private record AspectExplorerAspectTransformation2(
        ISymbol TargetDeclaration,
        AspectExplorerDeclarationKind TargetDeclarationKind,
        string Description,
        ISymbol? TransformedDeclaration,
        string? FilePath ) : IAspectExplorerAspectTransformation;
}
