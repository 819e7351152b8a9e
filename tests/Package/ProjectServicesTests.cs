/*
 * Tests the package's own services: options kept in the registry, the solution source's refresh
 * when project maps change during a refresh, the global build properties set at build start,
 * symbol lookup for go-to-declaration, and the target framework taken from project names. Shared
 * services come from TestSupport.ServiceAsync, which builds the service catalogues once per
 * process and points the options store at an emptied user registry key. Other services are created
 * directly and receive their imports by reflection through TestSupport.SetImport. Because the
 * services are shared, state written by one test, such as saved options, stays visible to later
 * tests.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Build.Evaluation;
using Microsoft.CodeAnalysis;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Options;
using PostSharp.VisualStudio.Abstractions.Services;
using PostSharp.VisualStudio.Abstractions.Services.AspectFramework;
using PostSharp.VisualStudio.Package.Services.Build;
using PostSharp.VisualStudio.Package.Services.Configuration;
using PostSharp.VisualStudio.Package.Services.GoToDeclaration;
using PostSharp.VisualStudio.Package.Services.ProjectSystem;
using Xunit;

namespace PostSharp.VisualStudio.Tests.Package;

/// <summary>The tests of the shared own services run one at a time, as the IDE calls them on its main thread.</summary>
[Collection( "Own services" )]
public class ProjectServicesTests
{
    [Fact]
    public async Task OptionsAreSavedToTheRegistryAndReadBack()
    {
        // The RegistryKey of the shared options service is the store the option classes write to.
        var store = ( await TestSupport.ServiceAsync<IOptionsService>() ).RegistryKey!;
        var editorOptions = await TestSupport.ServiceAsync<IEditorOptions>();
        var advancedOptions = await TestSupport.ServiceAsync<IAdvancedOptions>();

        // The text markers are turned off once, at the first start, and that is stored.
        Assert.Equal( "True", store.OpenSubKey( nameof(CodeEditorOptions) )!.GetValue( "ShowTextMarkersDisabledAfterUpdate" ) );
        Assert.False( editorOptions.ShowTooltips );
        // The shared option objects are read-only, and setting a property throws
        // InvalidOperationException. Changes go through GetEditable and Save.
        Assert.Throws<InvalidOperationException>( () => editorOptions.ShowTooltips = true );
        Assert.Throws<InvalidOperationException>( () => advancedOptions.DelayAfterSymbolFileChanged = 3 );

        // Edits are made on editable copies and reach the shared objects and the registry only
        // when Save is called.
        var editable = (IEditorOptions) editorOptions.GetEditable();
        editable.ShowTooltips = true;
        editable.Save();
        var advanced = (IAdvancedOptions) advancedOptions.GetEditable();
        advanced.DelayAfterSymbolFileChanged = 7;
        advanced.Save();

        // After Save, the shared instances show the new values without being reloaded.
        Assert.True( editorOptions.ShowTooltips );
        Assert.Equal( 7, advancedOptions.DelayAfterSymbolFileChanged );
        // Each value is stored as a string under a subkey named after its options class: the bool
        // true becomes True and the int 7 becomes 7.
        Assert.Equal( "True", store.OpenSubKey( nameof(CodeEditorOptions) )!.GetValue( "ShowTooltips" ) );
        Assert.Equal( "7", store.OpenSubKey( nameof(AdvancedOptions) )!.GetValue( "DelayAfterSymbolFileChanged" ) );

        // Fresh instances read the saved values back from the registry once they are initialized.
        var reloaded = new CodeEditorOptions();
        var reloadedAdvanced = new AdvancedOptions();
        await reloaded.WhenInitializedAsync( CancellationToken.None );
        await reloadedAdvanced.WhenInitializedAsync( CancellationToken.None );
        Assert.True( reloaded.ShowTooltips );
        Assert.Equal( 7, reloadedAdvanced.DelayAfterSymbolFileChanged );
    }

    /// <summary>The project maps of a solution without projects: the first read waits until the test lets it go.</summary>
    private sealed class BlockingMaps : IProjectMapSource
    {
        public ManualResetEventSlim FirstReadStarted { get; } = new();

        public ManualResetEventSlim Release { get; } = new();

        /// <summary>
        /// Counted with Interlocked, so reads on different threads each get a distinct number.
        /// </summary>
        public int Reads;

        public IEnumerable<ProjectMap> GetAll()
        {
            // Only the first read blocks: it signals FirstReadStarted and waits for Release, while
            // the second and later reads return at once. Every read returns no maps.
            if ( Interlocked.Increment( ref this.Reads ) == 1 )
            {
                this.FirstReadStarted.Set();
                this.Release.Wait();
            }

            return Array.Empty<ProjectMap>();
        }

        public void Reset() { }
    }

    [Fact]
    public async Task AProjectChangeDuringARefreshIsRefreshedOnceMoreAfterIt()
    {
        // An editable copy that is never saved, with the delay set to 1; it reaches the source
        // only as its AdvancedOptions import.
        var advancedOptions = (IAdvancedOptions) ( await TestSupport.ServiceAsync<IAdvancedOptions>() ).GetEditable();
        advancedOptions.DelayAfterSymbolFileChanged = 1;
        var maps = new BlockingMaps();
        var source = new SolutionSource();
        TestSupport.SetImport<IProjectMapSource>( source, "Maps", maps );
        TestSupport.SetImport<IWorkspaceEventListener>( source, "PublishingService", new WorkspaceInfoService() );
        TestSupport.SetImport( source, "AdvancedOptions", advancedOptions );
        // No aspect frameworks are supplied.
        TestSupport.SetImport<IReadOnlyList<IAspectFramework>>( source, "AspectFrameworks", Array.Empty<IAspectFramework>() );
        source.BeginInitialize( CancellationToken.None );
        // Starting the service begins the first refresh, which blocks inside GetAll.
        await ( (IAsyncAutoStartService) source ).StartServiceAsync( CancellationToken.None );

        // Waits up to ten seconds until the first refresh is inside GetAll, so that the change
        // signalled next happens during that refresh.
        Assert.True( maps.FirstReadStarted.Wait( 10000 ) );
        ( (IProjectMapChangedEventsListener) source ).OnProjectMapChanged();
        // Released only after the change was signalled, so the refresh in progress has to run once
        // more afterwards.
        maps.Release.Set();

        // Polls up to 100 times at 100 ms intervals, about ten seconds, until the second read
        // happens.
        for ( var i = 0; i < 100 && maps.Reads < 2; i++ )
        {
            await Task.Delay( 100 );
        }

        // Exactly two reads: the change during the first refresh causes one more refresh, not
        // several.
        Assert.Equal( 2, maps.Reads );
        source.Dispose();
    }

    [Fact]
    public async Task ABuildStartedFromTheIdeGetsTheExtensionsGlobalProperties()
    {
        TestSupport.StartBackstage();
        // No IDE hosts MSBuild here, so MSBuild is located beside the tests.
        TestSupport.LocateMSBuild();
        var observer = new BuildEventsObserver();
        var provider = new LegacyGlobalBuildPropertiesProvider();
        TestSupport.SetImport( provider, "BuildEventsObserver", observer );
        TestSupport.SetImport<IReadOnlyList<IBuildPropertiesSource>>( provider, "BuildPropertiesSources", new IBuildPropertiesSource[] { new PostSharpVsxPresenceNotifier(), null! } );
        // Runs the provider's non-public InitializeAsync by reflection.
        await TestSupport.InitializeAsync( provider );

        // UpdateSolution_Begin is the IDE's build-start callback; a cancel value of 0 leaves the
        // build running.
        var cancel = 0;
        ( (IVsUpdateSolutionEvents) observer ).UpdateSolution_Begin( ref cancel );

        // The version global property is set on the global project collection at build start, and
        // marking projects dirty stays enabled.
        Assert.Equal( "2026.0.2.0", ProjectCollection.GlobalProjectCollection.GlobalProperties["PostSharpVsixVersion"] );
        Assert.False( ProjectCollection.GlobalProjectCollection.DisableMarkDirty );
    }

    [Fact]
    public async Task GoToDeclarationFindsTheSymbolOfADeclarationInItsProject()
    {
        using var workspace = new TestSupport.TestWorkspace();
        // Project Lib holds Cache with a two-parameter method, an indexer and an event.
        workspace.AddDocument(
            LanguageNames.CSharp,
            "namespace N { public class Cache { public string Get(string key, int ttl) => key; public int this[int i] => i; public event System.EventHandler Changed; } }",
            "Lib" );
        var service = new GoToDeclarationService();
        TestSupport.SetImport<Microsoft.VisualStudio.LanguageServices.VisualStudioWorkspace>( service, "Workspace", workspace );

        var type = new TypeDeclarationInfo( "N.Cache", "N", "Cache", new AssemblyDeclarationInfo( "Lib", default ) );
        // Members are identified by names that include the full type names of their parameters;
        // this one matches Get(string, int).
        var get = new MethodDeclarationInfo( DeclarationKind.Method, "N.Cache.Get(System.String, System.Int32)", "Get", null, new[] { "System.String", "System.Int32" }, type );
        // Only one parameter, so no overload of Get matches and lookup is unavailable.
        var wrongGet = new MethodDeclarationInfo( DeclarationKind.Method, "N.Cache.Get(System.String)", "Get", null, new[] { "System.String" }, type );
        // The indexer is looked up under the name Item, as C# names indexers in metadata.
        var indexer = new PropertyDeclarationInfo( "N.Cache.Item(System.Int32)", "Item", null, new[] { "System.Int32" }, type );
        var changed = new EventDeclarationInfo( "N.Cache.Changed", "Changed", null, type );
        // The same type name, but in assembly Other, which no project of the workspace builds.
        var otherAssembly = new TypeDeclarationInfo( "N.Cache", "N", "Cache", new AssemblyDeclarationInfo( "Other", default ) );

        Assert.True( await service.IsGoToDeclarationAvailableAsync( type, CancellationToken.None ) );
        Assert.True( await service.IsGoToDeclarationAvailableAsync( get, CancellationToken.None ) );
        Assert.True( await service.IsGoToDeclarationAvailableAsync( indexer, CancellationToken.None ) );
        Assert.True( await service.IsGoToDeclarationAvailableAsync( changed, CancellationToken.None ) );
        Assert.False( await service.IsGoToDeclarationAvailableAsync( wrongGet, CancellationToken.None ) );
        Assert.False( await service.IsGoToDeclarationAvailableAsync( otherAssembly, CancellationToken.None ) );
    }

    [Fact]
    public void TheTargetFrameworkIsTakenFromTheRoslynProjectName()
    {
        using var workspace = new AdhocWorkspace();
        Microsoft.CodeAnalysis.Project Named( string name ) => workspace.AddProject( name, LanguageNames.CSharp );

        // The target framework is the text in parentheses at the end of the project name:
        // Lib(net6.0) gives net6.0. A name without parentheses gives null, and so does a name that
        // is only the parentheses.
        Assert.Equal( "net6.0", SolutionSource.ExtractTargetFramework( Named( "Lib(net6.0)" ) ) );
        Assert.Null( SolutionSource.ExtractTargetFramework( Named( "Lib" ) ) );
        Assert.Null( SolutionSource.ExtractTargetFramework( Named( "(net6.0)" ) ) );
    }
}
