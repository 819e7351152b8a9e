/*
 * Exercises view models and a menu command against services supplied by TestSupport. The tests
 * cover the text of metrics rows, and the areas-of-interest list read from and written back to the
 * learning hub options. They also cover the call-stack debugger command, which stores its option
 * under the options service's registry key, and the aspect tree built from aspect classes grouped
 * by namespace. The "Own services" collection makes xUnit run these tests one after another with
 * the other classes in that collection.
 */
using System;
using System.Globalization;
using System.Linq;
using System.ComponentModel.Design;
using System.Reflection;
using Microsoft.VisualStudio.Shell;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Utils;
using PostSharp.VisualStudio.Package.View.MenuCommands.DebuggerOptions;
using PostSharp.VisualStudio.Package;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Abstractions.Options;
using PostSharp.VisualStudio.Abstractions.Services.AspectFramework;
using PostSharp.VisualStudio.Metalama.Facade;
using PostSharp.VisualStudio.Package.Services.Configuration;
using PostSharp.VisualStudio.Package.Services.Language;
using PostSharp.VisualStudio.Package.View.AspectExplorer;
using PostSharp.VisualStudio.Package.View.LearningHub;
using PostSharp.VisualStudio.Package.View.Metrics;
using Xunit;

namespace PostSharp.VisualStudio.Tests.Package;

[Collection( "Own services" )]
public class ViewTests
{
    [Fact]
    public void TheMetricsRowsShowCountsAndRatiosAndNotAvailableWhereTheFrameworkHasNoMetrics()
    {
        var culture = CultureInfo.CurrentCulture;
        // Pinned to en-US so that 1000 is written "1,000"; the finally block restores the culture
        // so later tests are not affected.
        CultureInfo.CurrentCulture = new CultureInfo( "en-US" );

        try
        {
            // 1000 lines with 250 avoided gives an avoided ratio of 250 / 1000 = 25%; the expected
            // saved ratio, 20%, equals 250 / 1250.
            var total = new ProjectMetricsViewModel( new SolutionMetrics( 1000, 250 ) );
            var metalama = new ProjectMetricsViewModel( ( (IAspectFramework) new MetalamaAspectFramework() ).Metrics.GetMetrics( new TestSupport.TestProjectTarget() ) );

            // Ratios are compared with the P0 text of the same culture rather than a literal, so
            // the percent sign and spacing come from the culture.
            Assert.Equal( ("Total", "1,000", "250", 0.25.ToString( "P0" ), 0.2.ToString( "P0" )), (total.ProjectName, total.TotalLinesOfCode, total.LinesOfCodeAvoided, total.LinesOfCodeAvoidedRatio, total.LinesOfCodeSavedRatio) );
            // For the Metalama framework's metrics of the test target, counts and ratio read N/A
            // while the project name is still App.
            Assert.Equal( ("App", "N/A", "N/A"), (metalama.ProjectName, metalama.TotalLinesOfCode, metalama.LinesOfCodeAvoidedRatio) );
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public async Task TheAreasOfInterestAreReadFromTheOptionsAndAChangeIsSavedBack()
    {
        var options = await TestSupport.ServiceAsync<ILearningHubOptions>();

        // Writes go through an editable copy and Save; the view model is then built on the options
        // object itself.
        var editable = (ILearningHubOptions) options.GetEditable();
        editable.AreasOfInterest = "Caching, Logging";
        editable.Save();

        var areas = new AreasOfInterestViewModel( options );
        // The saved "Caching, Logging" reads back as Caching,Logging,Using: the spaces are gone
        // and Using is present although it was not saved.
        Assert.Equal( "Caching,Logging,Using", areas.ToString() );

        // Setting an area false through the indexer writes the list back to the options at once;
        // no Save is called here.
        areas["Logging"] = false;
        Assert.Equal( "Caching,Using", options.AreasOfInterest );
    }

    [Fact]
    public async Task TheCallStackMenuCommandTogglesTheStoredDebuggerOption()
    {
        var options = await TestSupport.ServiceAsync<IDebuggerOptions>();
        var store = ( await TestSupport.ServiceAsync<IOptionsService>() ).RegistryKey!;
        var command = new PrettifyCallstackDebuggerMenuCommand();
        // The command keeps its services in a private _services field. Reflection reaches it so
        // the DebuggerOptions import can be set and the services initialized before the command is
        // used.
        var services = (AsyncInitializedObject) typeof(DebuggerOptionsChangeMenuCommandBase).GetField( "_services", BindingFlags.Instance | BindingFlags.NonPublic )!.GetValue( command )!;
        TestSupport.SetImport( services, "DebuggerOptions", options );
        services.BeginInitialize( CancellationToken.None );
        await services.WhenInitializedAsync( CancellationToken.None );
        // An OleMenuCommandService over an empty ServiceContainer lets the command be bound and
        // then found by its CommandID.
        var menu = new OleMenuCommandService( new System.ComponentModel.Design.ServiceContainer() );
        menu.BindCommand( command );

        // One invocation turns FilterCallStack on and stores the string True under the
        // DebuggerOptions subkey of the options registry key.
        menu.FindCommand( new CommandID( GuidList.GuidPostSharpPackageCmdSet, VsPackageUI.AspectPackageCmdSet.cmdDebug_PrettifyCallStack ) )!.Invoke();

        Assert.True( options.FilterCallStack );
        Assert.Equal( "True", store.OpenSubKey( nameof(DebuggerOptions) )!.GetValue( "FilterCallStack" ) );
    }

    [Fact]
    public async Task TheAspectTreeGroupsTheAspectClassesByNamespaceAndExpandsAsManyLevelsAsFit()
    {
        TestSupport.StartBackstage();
        var assembly = new AssemblyDeclarationInfo( "App", default );
        var aspectClasses = new[]
        {
            new TypeDeclarationInfo( "App.LogAttribute", "App", "LogAttribute", assembly ),
            new TypeDeclarationInfo( "App.Caching.CacheAttribute", "App.Caching", "CacheAttribute", assembly ),
            new TypeDeclarationInfo( "App.Caching.InvalidateAttribute", "App.Caching", "InvalidateAttribute", assembly )
        };

        var workspace = new TestSupport.TestWorkspace();
        // The document goes into a project named App, the same name as the assembly of the aspect
        // classes.
        workspace.AddDocument( LanguageNames.CSharp, "", "App" );
        var languageService = new RoslynLanguageService();
        TestSupport.SetImport<Microsoft.VisualStudio.LanguageServices.VisualStudioWorkspace>( languageService, "RoslynWorkspace", workspace );

        // Namespace grouping with alphabetical order, and 2 as the last argument of
        // PopulateAspectsClassesAsync; with it the root ends up expanded and neither namespace
        // node does.
        var builder = new CodeTreeViewModelBuilder( null!, languageService, CodeGrouping.Namespace, CodeSortOrder.Alphabetical );
        var (root, _) = await builder.PopulateAspectsClassesAsync( aspectClasses, null, 2 );

        var namespaces = root.SortedChildren;
        // Namespace nodes carry the full namespace as their short name, App before App.Caching,
        // and type nodes carry the full type name.
        Assert.Equal( new[] { "App", "App.Caching" }, namespaces.Select( n => n.ShortName ) );
        Assert.Equal( new[] { "App.Caching.CacheAttribute", "App.Caching.InvalidateAttribute" }, namespaces[1].SortedChildren.Select( n => n.ShortName ) );
        Assert.Equal( DeclarationKind.Type, namespaces[1].SortedChildren[0].Kind );
        // The type node keeps the very TypeDeclarationInfo it was built from as its only
        // declaration.
        Assert.Same( aspectClasses[1], namespaces[1].SortedChildren[0].Declarations.Single() );
        Assert.True( root.IsExpanded );
        Assert.All( namespaces, n => Assert.False( n.IsExpanded ) );
    }
}
