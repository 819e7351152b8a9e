using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using PostSharp.VisualStudio.Abstractions.Options;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Host.Mef;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.LanguageServices;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Services.Language;
using PostSharp.VisualStudio.Abstractions.Services.ProjectSystem;
using PostSharp.VisualStudio.Backstage;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;

// Mono's type loader races when test classes load Roslyn's assemblies in parallel (seen: an invalid vtable slot in
// MefHostServices.DefaultHost, and a crashed test host), so the tests run one at a time.
[assembly: Xunit.CollectionBehavior( DisableTestParallelization = true )]

namespace PostSharp.VisualStudio.Tests;

/// <summary>
/// Helpers of the tests: a workspace with one document, the code element of a symbol in it, and the
/// assignment of an import, which the aspect weaver would otherwise do.
/// </summary>
internal static class TestSupport
{
    public static void StartBackstage() => VsxBackstageInitializer.Initialize( "Tests" );

    /// <summary>MSBuild, when no IDE hosts it, finds itself through this variable: the assembly beside the tests.</summary>
    public static void LocateMSBuild()
        => Environment.SetEnvironmentVariable( "MSBUILD_EXE_PATH", System.IO.Directory.GetFiles( System.IO.Path.GetDirectoryName( typeof(Microsoft.Build.Evaluation.ProjectCollection).Assembly.Location )!, "Microsoft.Build.dll" )[0] );

    /// <summary>The types of the extension's assemblies that load here (those built on WPF do not).</summary>
    public static readonly Type[] ProductTypes = new[]
        {
            "PostSharp.VisualStudio.SollaRen", "Metalama.Framework.Engine", "PostSharp.Settings.Metalama", "PostSharp.VisualStudio.Abstractions",
            "PostSharp.VisualStudio.Backstage", "PostSharp.VisualStudio.CodeLens", "PostSharp.VisualStudio.Debugging.Client",
            "PostSharp.VisualStudio.Debugging.Common", "PostSharp.VisualStudio.Metalama", "PostSharp.VisualStudio.Package", "PostSharp.VisualStudio",
            "PostSharp.VisualStudio.VS17_0", "PostSharp.Settings"
        }.SelectMany( name => Loadable( () => Assembly.Load( name ).GetTypes() ) ).ToArray();

    /// <summary>What reflection reads of a type or member, less what cannot load here.</summary>
    public static T[] Loadable<T>( Func<T[]> read )
    {
        try
        {
            return read();
        }
        catch ( ReflectionTypeLoadException e )
        {
            return e.Types.OfType<T>().ToArray();
        }
        catch ( Exception e ) when ( e is TypeLoadException or System.IO.FileNotFoundException )
        {
            return Array.Empty<T>();
        }
    }

    private static readonly Microsoft.VisualStudio.Threading.AsyncLazy<OwnServiceCatalogue> _ownServices = new( async () =>
    {
        StartBackstage();
        var contracts = typeof(OwnExportAttribute).GetField( "_contractTypes", BindingFlags.Instance | BindingFlags.NonPublic )!;
        var catalogues = ProductTypes.GroupBy( t => t.Assembly )
            .Select( types =>
            {
                var catalogue = new OwnServiceCatalogue();

                foreach ( var type in types )
                {
                    foreach ( var export in Loadable( () => type.GetCustomAttributes<OwnExportAttribute>( false ).ToArray() ) )
                    {
                        foreach ( var contract in (Type[]?) contracts.GetValue( export ) ?? new[] { type } )
                        {
                            catalogue.RegisterService( contract, type );
                        }
                    }
                }

                return catalogue;
            } )
            .ToList();
        var all = new OwnServiceCatalogue();
        OwnServiceProvider.Instance.SetTotalCataloguesCount( catalogues.Count );

        foreach ( var catalogue in catalogues )
        {
            all.AddAll( catalogue );
            OwnServiceProvider.Instance.AddCatalogue( catalogue );
        }

        // The options service keeps the options under the IDE's registry root, here an emptied key of the user.
        Registry.CurrentUser.DeleteSubKeyTree( LocalRegistry.Root, false );
        Registry.CurrentUser.CreateSubKey( LocalRegistry.Root )!.Dispose();
        await VsServiceProviderFactory.SetServiceProviderAsync( Ide, Ide );
        var optionsService = (AsyncInitializedObject) ( await OwnServiceProvider.Instance.GetServiceAsync( typeof(IOptionsService) ) )!;
        PostSharp.VisualStudio.Abstractions.DependencyInjection.ImportAttribute.RegisterAutoInitializedLocation( new PostSharp.Reflection.LocationInfo( optionsService.GetType().GetProperty( "VsServiceProvider", BindingFlags.Instance | BindingFlags.NonPublic )! ) );
        optionsService.BeginInitialize( CancellationToken.None );
        await optionsService.WhenInitializedAsync( CancellationToken.None );

        return all;
    } );

    /// <summary>
    /// The IDE's service providers, which the package hands to the extension: they answer by service type (its GUID),
    /// with the services that the tests' imports ask for.
    /// </summary>
    public sealed class IdeServices : IServiceProvider, Microsoft.VisualStudio.Shell.IAsyncServiceProvider
    {
        public Dictionary<Guid, object> Services { get; } = new()
        {
            [typeof(SLocalRegistry).GUID] = new LocalRegistry(),
            [typeof(SComponentModel).GUID] = new ComponentModel( null! ),
            [typeof(SVsShell).GUID] = new Interface( typeof(IVsShell) ).GetTransparentProxy(),
            [typeof(SVsInfoBarUIFactory).GUID] = new Interface( typeof(IVsInfoBarUIFactory) ).GetTransparentProxy()
        };

        public object? GetService( Type serviceType ) => this.Services.TryGetValue( serviceType.GUID, out var service ) ? service : null;

        public Task<object?> GetServiceAsync( Type serviceType ) => Task.FromResult( this.GetService( serviceType ) );

        /// <summary>An object of an IDE interface, whose members are not called.</summary>
        internal sealed class Interface : System.Runtime.Remoting.Proxies.RealProxy
        {
            public Interface( Type type ) : base( type ) { }

            public override System.Runtime.Remoting.Messaging.IMessage Invoke( System.Runtime.Remoting.Messaging.IMessage message ) => throw new NotSupportedException();
        }
    }

    public static readonly IdeServices Ide = new();

    /// <summary>The IDE's local registry, as far as the options service reads it.</summary>
    private sealed class LocalRegistry : ILocalRegistry4
    {
        public const string Root = @"Software\PostSharpTests\Ide";

        public int GetLocalRegistryRootEx( uint dwRegType, out uint pdwRegRootHandle, out string pbstrRoot )
        {
            pdwRegRootHandle = unchecked( (uint) __VsLocalRegistryRootHandle.RegHandle_CurrentUser );
            pbstrRoot = Root;

            return 0;
        }

        public int RegisterClassObject( ref Guid rclsid, out uint pdwCookie ) => throw new NotSupportedException();

        public int RevokeClassObject( uint dwCookie ) => throw new NotSupportedException();

        public int RegisterInterface( ref Guid riid ) => throw new NotSupportedException();
    }

    /// <summary>The shared instance of an own service, initialized, as its importers receive it.</summary>
    public static async Task<T> ServiceAsync<T>()
    {
        await OwnServicesAsync();
        var service = ( await OwnServiceProvider.Instance.GetServiceAsync( typeof(T) ) )!;
        await ( (IAsyncInitializedService) service ).WhenInitializedAsync( CancellationToken.None );

        return (T) service;
    }

    /// <summary>
    /// The aspect weaver's build step and the repositories' start, done once in the process: each class is registered
    /// under the contracts of its export marker, one catalogue per assembly, and the catalogues are handed to the provider.
    /// </summary>
    public static Task<OwnServiceCatalogue> OwnServicesAsync() => _ownServices.GetValueAsync();

    public sealed class TestWorkspace : VisualStudioWorkspace
    {
        public TestWorkspace() : base( MefHostServices.DefaultHost ) { }

        public Document AddDocument( string language, string source, string assemblyName = "A", params MetadataReference[] references )
        {
            var project = this.CurrentSolution.AddProject( assemblyName, assemblyName, language )
                .AddMetadataReference( MetadataReference.CreateFromFile( typeof(object).Assembly.Location ) )
                .AddMetadataReferences( references );
            var document = project.AddDocument( language == LanguageNames.CSharp ? "Test.cs" : "Test.vb", source );
            this.SetCurrentSolution( document.Project.Solution );

            return this.CurrentSolution.GetDocument( document.Id )!;
        }

        public void RenameProject( ProjectId projectId, string name ) => this.OnProjectNameChanged( projectId, name, null );

        public override IVsHierarchy? GetHierarchy( ProjectId projectId ) => null;

        public override bool TryGoToDefinition( ISymbol symbol, Project project, System.Threading.CancellationToken cancellationToken ) => false;

        public override Task<bool> TryGoToDefinitionAsync( ISymbol symbol, Project project, System.Threading.CancellationToken cancellationToken ) => Task.FromResult( false );
    }

    public static async Task<RoslynCodeElement> GetCodeElementAsync( Document document, Func<SyntaxNode, bool> isDeclaration, ILanguageService languageService )
    {
        var root = ( await document.GetSyntaxRootAsync() )!;
        var node = root.DescendantNodes().First( isDeclaration );
        var model = ( await document.GetSemanticModelAsync() )!;

        return new RoslynCodeElement( model.GetDeclaredSymbol( node )!, node, document, languageService );
    }

    /// <summary>The IDE's component model, as far as the workspace provider reads it.</summary>
    private sealed class ComponentModel : IComponentModel
    {
        private readonly VisualStudioWorkspace _workspace;

        public ComponentModel( VisualStudioWorkspace workspace ) => this._workspace = workspace;

        public T GetService<T>() where T : class => this._workspace as T ?? throw new NotSupportedException();

        public IEnumerable<T> GetExtensions<T>() where T : class => Array.Empty<T>();

        public ComposablePartCatalog DefaultCatalog => throw new NotSupportedException();

        public ExportProvider DefaultExportProvider { get; } = new CompositionContainer();

        public ICompositionService DefaultCompositionService => throw new NotSupportedException();

        public ComposablePartCatalog GetCatalog( string catalogName ) => throw new NotSupportedException();
    }

    /// <summary>The workspace provider of the extension, started on the given workspace.</summary>
    public static WorkspaceProvider StartWorkspaceProvider( VisualStudioWorkspace workspace )
    {
        var provider = new WorkspaceProvider();
        SetImport<IComponentModel>( provider, "ComponentModel", new ComponentModel( workspace ) );
        provider.BeginInitialize( CancellationToken.None );

        return provider;
    }

    /// <summary>The options store of the IDE: a registry key of the user, deleted at the end.</summary>
    public sealed class TestOptionsService : IOptionsService, IDisposable
    {
        private readonly string _keyName = @"Software\PostSharpTests\Options-" + Guid.NewGuid();

        public TestOptionsService() => this.RegistryKey = Registry.CurrentUser.CreateSubKey( this._keyName );

        public RegistryKey? RegistryKey { get; }

        public void ResetAll() { }

        public void Dispose()
        {
            this.RegistryKey!.Dispose();
            Registry.CurrentUser.DeleteSubKeyTree( this._keyName, false );
        }
    }

    /// <summary>A target of project App, whose build writes the output path; App is the only assembly the solution builds.</summary>
    public sealed class TestProjectTarget : IProjectTargetInfo
    {
        public TestProjectTarget( ISolutionInfo? solution = null, string? outputPath = null, ProjectId? roslynProjectId = null )
        {
            this.Solution = solution!;
            this.OutputPath = outputPath;
            this.RoslynProjectId = roslynProjectId!;
        }

        public PsProjectTargetId Id { get; } = new PsProjectTargetId( new PsProjectId( "App.csproj", "Debug", null ) );

        public string Name => "App";

        public IProjectInfo Project => null!;

        public ProjectId RoslynProjectId { get; }

        public PostSharp.VisualStudio.Abstractions.Services.AspectFramework.IAspectFramework AspectFramework => null!;

        public ISolutionInfo Solution { get; }

        public string? OutputPath { get; }

        public PostSharp.VisualStudio.Abstractions.Services.Dependencies.LibraryCompatibilitySet CompatibleFrameworks => PostSharp.VisualStudio.Abstractions.Services.Dependencies.LibraryCompatibilitySet.None;

        public bool TryGetResolvedProjectReference( string assemblyName, out ResolvedAssemblyReference reference )
        {
            reference = new ResolvedAssemblyReference( this.OutputPath!, this.Id );

            return assemblyName == "App";
        }

        public ValueTask<bool> ExecuteReadAsync( Func<Microsoft.Build.Evaluation.Project, bool> read ) => throw new NotSupportedException();
    }

    /// <summary>The IDE's workspace, with the solution it has loaded (or none).</summary>
    public sealed class TestWorkspaceInfo : IWorkspaceInfo
    {
        public TestWorkspaceInfo( ISolutionInfo? solution = null ) => this.Solution = solution;

        public ISolutionInfo? Solution { get; }

        public bool IsRefreshing => false;

        public string? RefreshingReason => null;

        public event EventHandler? SolutionUpdated;

        public Task<ISolutionInfo> GetSolutionAsync( CancellationToken cancellationToken ) => Task.FromResult( this.Solution! );

        public void RegisterSolutionOpeningAction( Action action ) { }
    }

    /// <summary>Runs the initialization of a service, as the aspect weaver would start it.</summary>
    public static Task InitializeAsync( object service )
        => (Task) service.GetType().GetMethod( "InitializeAsync", BindingFlags.Instance | BindingFlags.NonPublic )!.Invoke( service, new object[] { CancellationToken.None } );

    public static void SetImport<T>( object service, string propertyName, T value ) where T : class
    {
        var type = service.GetType();

        while ( type.GetProperty( propertyName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly ) == null )
        {
            type = type.BaseType!;
        }

        var property = type.GetProperty( propertyName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly )!;
        object assigned = property.PropertyType == typeof(AsyncRef<T>)
            ? new AsyncRef<T>( Task.FromResult( value ), service.GetType(), false )
            : value;
        property.SetValue( service, assigned );
    }
}
