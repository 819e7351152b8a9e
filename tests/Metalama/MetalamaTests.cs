/*
 * Tests the extension's framework integration against fake compiler services. Each test builds a
 * workspace project that references a generated framework assembly of a chosen version. It then
 * registers a fake compiler of that same version with the process-wide entry point manager and
 * asks one extension service for its result: the aspect database, the CodeLens provider, the
 * notification hub, the info bar or the licensing. The fakes answer from the Roslyn compilation of
 * _source, so the assertions follow from the attribute classes and declarations written there.
 * Imports are assigned by reflection through TestSupport.SetImport before each service is started
 * or queried.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Metalama.Framework.DesignTime.Contracts.AspectExplorer;
using Metalama.Framework.DesignTime.Contracts.CodeLens;
using Metalama.Framework.DesignTime.Contracts.Diagnostics;
using Metalama.Framework.DesignTime.Contracts.EntryPoint;
using Metalama.Framework.DesignTime.Rpc.Notifications;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.VisualStudio.Language.CodeLens;
using Microsoft.VisualStudio.Language.CodeLens.Remoting;
using Microsoft.VisualStudio.Shell;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Metalama;
using PostSharp.VisualStudio.Metalama.AspectExplorer;
using PostSharp.VisualStudio.Metalama.CodeLens;
using PostSharp.VisualStudio.Metalama.Facade;
using PostSharp.VisualStudio.Metalama.InfoBars;
using Xunit;

namespace PostSharp.VisualStudio.Tests.Metalama;

public class MetalamaTests
{
    /// <summary>
    /// Two classes end in Attribute, and one of them is nested in Cache, so the fake aspect
    /// database yields LogAttribute and Cache.RetryAttribute. Get is the only method and carries
    /// one attribute, Log, which the CodeLens test relies on through Single.
    /// </summary>
    private const string _source = "namespace App { class LogAttribute : System.Attribute { } class Cache { [Log] int Get() => 0; class RetryAttribute : System.Attribute { } } }";

    /// <summary>The compiler of a project, as it registers its services with the entry point manager of the process.</summary>
    private sealed class Compiler : ICompilerServiceProvider
    {
        /// <summary>
        /// Keyed by the exact type argument given to Register, so a service registered under one
        /// interface is not found when asked for by a derived interface or by its concrete type.
        /// Registering the same type twice overwrites the first service.
        /// </summary>
        private readonly Dictionary<Type, object> _services = new();

        public Compiler( Version version ) => this.Version = version;

        public Version Version { get; }

        /// <summary>
        /// Any type that was not registered gives null rather than an exception.
        /// </summary>
        public object? GetService( Type serviceType ) => this._services.TryGetValue( serviceType, out var service ) ? service : null;

        public Compiler Register<T>( T service )
        {
            this._services[typeof(T)] = service!;
            // Each call registers the whole provider again with
            // DesignTimeEntryPointManager.Instance, a process-wide singleton, so compilers created
            // by earlier tests stay registered. Each test here pairs its compiler with a project
            // of the same version, and the versions differ between tests.
            DesignTimeEntryPointManager.Instance.RegisterServiceProvider( this, CurrentContractVersions.All );

            return this;
        }
    }

    /// <summary>The compiler's aspect database: its aspect classes are the attribute classes.</summary>
    private sealed class AspectDatabase : IAspectDatabaseService2
    {
        public event Action<string?>? AspectClassesChanged;

        public event Action<string?>? AspectInstancesChanged;

        /// <summary>
        /// Every type declared in the compilation whose name ends with Attribute counts as an
        /// aspect class, nested types included. GetSymbolsWithName searches source declarations, so
        /// referenced types such as System.Attribute are not returned.
        /// </summary>
        public Task<IEnumerable<INamedTypeSymbol>> GetAspectClassesAsync( Compilation compilation, CancellationToken cancellationToken )
            => Task.FromResult( compilation.GetSymbolsWithName( n => n.EndsWith( "Attribute" ), SymbolFilter.Type ).OfType<INamedTypeSymbol>() );

        /// <summary>
        /// Both instance queries throw, so only the class listing of this fake can be used.
        /// </summary>
        public Task GetAspectInstancesAsync( Compilation compilation, INamedTypeSymbol aspectClass, IEnumerable<AspectExplorerAspectInstance>[] result, CancellationToken cancellationToken )
            => throw new NotSupportedException();

        public Task GetAspectInstancesAsync( Compilation compilation, INamedTypeSymbol aspectClass, IEnumerable<IAspectExplorerAspectInstance>[] result, CancellationToken cancellationToken )
            => throw new NotSupportedException();
    }

    /// <summary>
    /// Record implementations of the CodeLens details contracts, from which the fake service below
    /// builds its table.
    /// </summary>
    private sealed record Header( string UniqueName, string DisplayName, bool IsVisible, double Width ) : ICodeLensDetailsHeader;

    private sealed record Field( string Text ) : ICodeLensDetailsField;

    private sealed record Entry( IReadOnlyList<ICodeLensDetailsField> Fields, string? Tooltip ) : ICodeLensDetailsEntry;

    private sealed record Table( IReadOnlyList<ICodeLensDetailsHeader> Headers, IReadOnlyList<ICodeLensDetailsEntry> Entries ) : ICodeLensDetailsTable;

    /// <summary>The compiler's CodeLens service: one row for each attribute of the declaration.</summary>
    private sealed class CodeLens : ICodeLensService
    {
        /// <summary>
        /// Only the details query is implemented; asking for a summary throws.
        /// </summary>
        public Task GetCodeLensSummaryAsync( Compilation compilation, ISymbol symbol, ICodeLensSummary?[] result, CancellationToken cancellationToken )
            => throw new NotSupportedException();

        public Task GetCodeLensDetailsAsync( Compilation compilation, ISymbol symbol, ICodeLensDetails?[] result, CancellationToken cancellationToken )
        {
            // The answer is written into slot 0 of the result array rather than returned. The
            // table has one header and one row per attribute of the symbol, and each row's single
            // field is the attribute class name; for Get that is one row, LogAttribute.
            result[0] = new Table(
                new[] { new Header( "Aspect", "Aspect", true, 100 ) },
                symbol.GetAttributes().Select( a => new Entry( new[] { new Field( a.AttributeClass!.Name ) }, null ) ).ToArray() );

            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// FilePath may be null, which the info bar test uses for an error that has no file.
    /// </summary>
    private sealed record Diagnostic( string? FilePath, int StartLine ) : IDiagnosticData;

    private sealed class ErrorStatus : ICompileTimeErrorStatusService
    {
        public event Action? CompileTimeErrorsChanged;

        /// <summary>
        /// Settable, so the test can supply its own error list through an object initializer.
        /// </summary>
        public IEnumerable<IDiagnosticData> CompileTimeErrors { get; set; } = Array.Empty<IDiagnosticData>();
    }

    /// <summary>A project that references the given version of the second framework, with <see cref="_source"/>.</summary>
    private static async Task<(TestSupport.TestWorkspace Workspace, Document Document, MetalamaServiceProvider Services)> CreateProjectAsync( Version version )
    {
        // The backstage is started before any extension service is created here.
        TestSupport.StartBackstage();

        // The generated assembly's only content is an AssemblyVersion attribute set to the
        // requested version: for example, version 1.2.3 gives [assembly:
        // System.Reflection.AssemblyVersion("1.2.3")].
        var framework = CSharpCompilation.Create(
            "Metalama.Framework",
            new[] { CSharpSyntaxTree.ParseText( $"[assembly: System.Reflection.AssemblyVersion(\"{version}\")]" ) },
            new[] { MetadataReference.CreateFromFile( typeof(object).Assembly.Location ) } );

        var workspace = new TestSupport.TestWorkspace();
        // The project and its assembly are both named App. Besides the generated framework
        // assembly, it references the core library that AddDocument adds.
        var document = workspace.AddDocument( LanguageNames.CSharp, _source, "App", framework.ToMetadataReference() );
        var services = new MetalamaServiceProvider();
        // The service provider reaches the workspace through a workspace provider started on this
        // test workspace.
        TestSupport.SetImport( services, "WorkspaceProvider", TestSupport.StartWorkspaceProvider( workspace ) );

        // Stops the test early if the project is not recognized as a supported project.
        Assert.True( services.IsSupportedMetalamaProject( document.Project ) );

        return (workspace, document, await Task.FromResult( services ));
    }

    [Fact]
    public async Task TheAspectExplorerListsTheAspectClassesOfTheProjectCompilerWithTheirNestingAndAssembly()
    {
        var (workspace, _, services) = await CreateProjectAsync( new Version( 2026, 1, 21 ) );
        // Registered under IAspectDatabaseService, which AspectDatabase implements through
        // IAspectDatabaseService2. The compiler's version matches the project's framework
        // reference.
        new Compiler( new Version( 2026, 1, 21 ) ).Register<IAspectDatabaseService>( new AspectDatabase() );

        var database = new MetalamaAspectDatabase();
        TestSupport.SetImport( database, "MetalamaServiceProvider", services );
        TestSupport.SetImport( database, "WorkspaceProvider", TestSupport.StartWorkspaceProvider( workspace ) );

        // Sorted by TypeName so that the assertion does not depend on the order the database
        // returns.
        var aspectClasses = ( await database.GetAspectClassesAsync( CancellationToken.None ) ).OrderBy( c => c.TypeName ).ToList();

        // A nested type is named with its containing type and a dot but without its namespace:
        // RetryAttribute inside Cache gives Cache.RetryAttribute.
        Assert.Equal( new[] { "Cache.RetryAttribute", "LogAttribute" }, aspectClasses.Select( c => c.TypeName ) );
        // The namespace comes from _source and the assembly name from CreateProjectAsync; both are
        // App.
        Assert.All( aspectClasses, c => Assert.Equal( ("App", "App"), (c.Namespace, c.Assembly.Name) ) );
    }

    [Fact]
    public async Task TheCodeLensOfADeclarationShowsTheTableOfTheProjectCompiler()
    {
        var (workspace, document, services) = await CreateProjectAsync( new Version( 2026, 1, 22 ) );
        // The CodeLens fake is registered under the version of this test's project.
        new Compiler( new Version( 2026, 1, 22 ) ).Register<ICodeLensService>( new CodeLens() );

        var provider = new MetalamaCodeLensProvider();
        TestSupport.SetImport( provider, "MetalamaServiceProvider", services );
        TestSupport.SetImport( provider, "WorkspaceProvider", TestSupport.StartWorkspaceProvider( workspace ) );

        // The span of Get, the only method in _source; Single throws if the source ever gains a
        // second method.
        var method = ( await document.GetSyntaxRootAsync() )!.DescendantNodes().OfType<MethodDeclarationSyntax>().Single().Span;
        // The context gives the method's span and, as GUID strings under these keys, the Roslyn
        // IDs of the project and the document.
        var context = new CodeLensDescriptorContext(
            new Microsoft.VisualStudio.Text.Span( method.Start, method.Length ),
            new Dictionary<object, object> { ["RoslynProjectIdGuid"] = document.Project.Id.Id.ToString(), ["RoslynDocumentIdGuid"] = document.Id.Id.ToString() } );

        var details = await provider.GetDataPointDetailsAsync( new CodeLensDescriptor { FilePath = document.FilePath }, context, CancellationToken.None );

        // The header and the entry come straight from the fake table: one Aspect column and one
        // row, LogAttribute.
        Assert.Equal( "Aspect", details.Headers.Single().DisplayName );
        Assert.Equal( "LogAttribute", details.Entries.Single().Fields.Single().Text );
        // The provider adds one pane navigation command of its own, which the fake table does not
        // supply.
        Assert.Equal( 0x0102, details.PaneNavigationCommands.Single().CommandId.CommandId );
    }

    [Fact]
    public async Task TheCodeLensOfAProjectWithoutAServiceHubIsToldOfItsChangesThroughTheUnregisteredProjectsHub()
    {
        var (workspace, document, services) = await CreateProjectAsync( new Version( 2026, 1, 24 ) );
        new Compiler( new Version( 2026, 1, 24 ) ).Register<ICodeLensService>( new CodeLens() );
        var hub = new UnregisteredProjectsNotificationHubService();
        TestSupport.SetImport( hub, "MetalamaServiceProvider", services );
        // The hub is started before the provider is asked for notification hubs.
        await hub.StartServiceAsync( CancellationToken.None );

        var provider = new MetalamaCodeLensProvider();
        TestSupport.SetImport( provider, "MetalamaServiceProvider", services );
        TestSupport.SetImport( provider, "WorkspaceProvider", TestSupport.StartWorkspaceProvider( workspace ) );
        // The provider reports the pipe names for this project's GUID; the test expects exactly
        // one.
        var hubs = await provider.GetNotificationHubInfoAsync( document.Project.Id.Id, CancellationToken.None );

        using var client = new PostSharp.VisualStudio.CodeLens.CodeLensProcessClientEndpoint( TestSupport.Ide, hubs.PipeNames.Single() );
        await client.ConnectAsync();
        var changed = new TaskCompletionSource<Guid>();
        // The first event received completes the task with the project ID it carries; TrySetResult
        // ignores any later events.
        client.Client.EventReceived += e => changed.TrySetResult( ( (EndpointChangedEventData) e ).ProjectId );
        // The service provider is initialized after the client has subscribed, and the rename then
        // raises the project change.
        await TestSupport.InitializeAsync( services );
        workspace.RenameProject( document.Project.Id, "App2" );

        // Waits up to ten seconds. If the delay finishes first, WhenAny returns the delay task and
        // Assert.Same fails instead of hanging.
        Assert.Same( changed.Task, await Task.WhenAny( changed.Task, Task.Delay( 10000 ) ) );
        // The event names the renamed project by its Roslyn project GUID.
        Assert.Equal( document.Project.Id.Id, changed.Task.Result );
    }

    [Fact]
    public async Task CompileTimeErrorsGiveAnInfoBarThatLinksEachFileToItsFirstError()
    {
        TestSupport.StartBackstage();
        var errors = new ErrorStatus
        {
            CompileTimeErrors = new[] { new Diagnostic( "/src/LogAttribute.cs", 7 ), new Diagnostic( "/src/LogAttribute.cs", 3 ), new Diagnostic( "/src/Fabric.cs", 1 ), new Diagnostic( null, 0 ) }
        };

        var service = new CompileTimeErrorsInfoBarService();
        TestSupport.SetImport( service, "EditingInfoBarService", new EditingInfoBarService() );
        service.BeginInitialize( CancellationToken.None );
        // The info bar service finishes initializing before the compiler registers its error
        // status.
        await service.WhenInitializedAsync( CancellationToken.None );
        new Compiler( new Version( 2026, 1, 23 ) ).Register<ICompileTimeErrorStatusService>( errors );

        // CreateInfoBarModel is non-public, so it is called by reflection; the model reflects the
        // errors of the compiler registered just before.
        var model = (InfoBarModel) typeof(CompileTimeErrorsInfoBarService)
            .GetMethod( "CreateInfoBarModel", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic )!
            .Invoke( service, null )!;

        // Collects every text span of the model, plain text and links alike, in display order.
        var spans = Enumerable.Range( 0, model.TextSpans.Count ).Select( i => model.TextSpans.GetSpan( i ) ).ToList();
        // The error without a file is not listed, nor counted among the listed files.
        Assert.Equal( new[] { "Metalama paused the analysis because there are errors in compile-time code", " in ", "Fabric.cs", " and ", "LogAttribute.cs", "." }, spans.Select( s => s.Text ) );
        Assert.Equal( 3, ( (IDiagnosticData) ( (InfoBarHyperlink) spans[4] ).ActionContext ).StartLine );
    }

    [Fact]
    public async Task WithoutARegisteredLicenceNeitherTheUserNorTheLicenceKeyOfAProjectIsLicensed()
    {
        TestSupport.StartBackstage();
        var licensing = new MetalamaLicensing();
        licensing.BeginInitialize( CancellationToken.None );
        // Licensing is initialized in a process where no licence has been registered.
        await licensing.WhenInitializedAsync( CancellationToken.None );
        var project = new TestSupport.TestWorkspace().AddDocument( LanguageNames.CSharp, _source ).Project;

        Assert.False( licensing.HasUserLicense );
        // The project is not licensed even though its MetalamaLicense property yields a key; the
        // callback gives null for any other property name.
        Assert.False( await licensing.IsProjectLicensedAsync( project, name => new ValueTask<string?>( name == "MetalamaLicense" ? "a licence key" : null ) ) );
    }
}
