/*
 * Tests how a symbol file written beside a project's output fills the aspect database and the
 * metrics, and how its declarations then show in Roslyn source and in CodeLens. Each test calls
 * LoadAsync, which writes the file to a new temporary directory, links a one-target Solution to a
 * TestProjectTarget, and runs the framework's build output loader on that target. The tests then
 * query the database, the metrics, the code parsing service or the CodeLens provider. Each case is
 * made by changing the symbol text with string replacement.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.VisualBasic;
using Microsoft.VisualStudio.Language.CodeLens;
using Microsoft.VisualStudio.Language.CodeLens.Remoting;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.Services.AspectFramework;
using PostSharp.VisualStudio.Abstractions.Services.Language;
using PostSharp.VisualStudio.Package.Services.Language;
using PostSharp.VisualStudio.SollaRen.DataSources;
using PostSharp.VisualStudio.SollaRen.Facade;
using PostSharp.VisualStudio.SollaRen.Services.CodeLens;
using PostSharp.VisualStudio.SollaRen.Services.Language;
using Xunit;

namespace PostSharp.VisualStudio.Tests.SollaRen;

public class SymbolFileTests
{
    /// <summary>The symbol file that the weaver writes beside App.dll: [Log] on Calculator.Reset, with one advice and an annotation.</summary>
    private const string _symbols = @"<Symbols xmlns=""http://schemas.postsharp.org/2.0/symbols"" LinesOfCode=""120"" PostSharpLinesOfCode=""7"" SchemaVersion=""1"">
  <Class Class=""T:[App]App.LogAttribute"">
    <Instance Declaration=""T:[App]App.Calculator"" Id=""1"">
      <Target Target=""M:[App]App.Calculator::Reset()"" LinesAvoided=""12"">
        <JoinPoint Semantic=""OnEntry"" Description=""Logs the entry"" />
      </Target>
    </Instance>
  </Class>
  <Annotation Target=""M:[App]App.Calculator::Reset()"" Class=""T:[App]App.CachedAttribute"" Description=""Cached"" LinesAvoided=""3"" />
</Symbols>";

    /// <summary>
    /// The source that the symbol file's declarations point into. Reset is named by both the aspect
    /// target and the annotation; Add is named by neither, so it is the case with no aspects.
    /// </summary>
    private const string _csharp = "namespace App { class Calculator { void Reset() { } void Add() { } } }";

    /// <summary>
    /// A solution of one target. Both GetProjectTarget overloads return Target whatever id they
    /// get, so Target must be set before the loader asks for it, as LoadAsync does. Projects and
    /// AspectDatabases are empty.
    /// </summary>
    private sealed class Solution : ISolutionInfo
    {
        public IProjectTargetInfo? Target { get; set; }

        public IEnumerable<IProjectInfo> Projects => Array.Empty<IProjectInfo>();

        public IEnumerable<IAspectDatabase> AspectDatabases => Array.Empty<IAspectDatabase>();

        /// <summary>
        /// These events exist for the interface and are never raised here.
        /// </summary>
        public event Action<string?>? AspectClassesChanged;

        public event Action<string?>? AspectInstancesChanged;

        public IProjectTargetInfo GetProjectTarget( ProjectId id ) => this.Target!;

        public IProjectTargetInfo GetProjectTarget( PsProjectTargetId projectTargetId ) => this.Target!;

        public IProjectInfo GetProject( IVsHierarchy hierarchy ) => throw new NotSupportedException();

        public ValueTask<IProjectInfo> WaitForProjectAsync( PsProjectId projectId, CancellationToken cancellationToken ) => throw new NotSupportedException();
    }

    /// <summary>Writes the symbol file beside the output of a project and loads it as the build output loader does.</summary>
    private static async Task<(SollaRenAspectFramework Framework, TestSupport.TestProjectTarget Target)> LoadAsync( string symbols, ProjectId? roslynProjectId = null )
    {
        TestSupport.StartBackstage();
        // A new directory per call, named by a fresh GUID, keeps each test's symbol file apart
        // from the others.
        var directory = Directory.CreateDirectory( Path.Combine( Path.GetTempPath(), Guid.NewGuid().ToString() ) ).FullName;
        // The file is named App.pssym and sits beside App.dll, which is the output path the target
        // reports.
        File.WriteAllText( Path.Combine( directory, "App.pssym" ), symbols );

        var solution = new Solution();
        // When no Roslyn project id is given, a new one is created. The CodeLens test passes its
        // workspace project's id so that the target and the document refer to the same project.
        var target = new TestSupport.TestProjectTarget( solution, Path.Combine( directory, "App.dll" ), roslynProjectId ?? ProjectId.CreateNewId() );
        // Target is assigned after construction because the target needs the solution and the
        // solution needs the target.
        solution.Target = target;

        var framework = new SollaRenAspectFramework();
        // Awaiting the load ensures that the database and the metrics are filled before the caller
        // queries them.
        await framework.BuildOutputLoader.LoadAsync( target, CancellationToken.None );

        return (framework, target);
    }

    [Fact]
    public async Task TheSymbolFileOfABuildFillsTheAspectDatabaseAndTheMetrics()
    {
        var (framework, target) = await LoadAsync( _symbols );
        var database = framework.GetAspectDatabase( target );

        var aspectClass = Assert.Single( await database.GetAspectClassesAsync( CancellationToken.None ) );
        Assert.Equal( "App.LogAttribute", aspectClass.FullName );

        // The instance, and the instance of its join point alone.
        var instance = ( await database.GetAspectInstancesAsync( aspectClass, CancellationToken.None ) ).First();
        // DefinedOn comes from the instance's Declaration, the class. The target comes from
        // Target: "M:[App]App.Calculator::Reset()" becomes "App.Calculator.Reset", without the
        // assembly prefix and with "::" as a dot.
        Assert.Equal( "App.Calculator", ( (DeclarationInfo) instance.DefinedOn ).FullName );
        Assert.Equal( "App.Calculator.Reset", instance.Targets.Single().TargetDeclaration.FullName );

        // The weaver's own lines are taken from what the aspects and annotations avoid.
        var metrics = framework.Metrics.GetMetrics( target );
        // Worked numbers: the total is the LinesOfCode attribute, 120. The avoided figure is the
        // target's 12 plus the annotation's 3, less PostSharpLinesOfCode 7, which gives 8.
        Assert.Equal( (120, 12 + 3 - 7), (metrics.TotalLinesOfCode, metrics.LinesOfCodeAvoided) );
    }

    [Fact]
    public async Task AMalformedDeclarationLeavesTheDatabaseEmpty()
    {
        // Replace changes every occurrence, so both the aspect target and the annotation get the
        // unreadable "Q:" prefix.
        var (framework, target) = await LoadAsync( _symbols.Replace( "M:[App]App.Calculator::Reset()", "Q:[App]App.Calculator::Reset()" ) );

        // Null, not zero, is expected: no avoided-lines figure is recorded once a declaration
        // cannot be read.
        Assert.Null( framework.Metrics.GetMetrics( target ).LinesOfCodeAvoided );
        Assert.Empty( target.Solution.AspectDb().FindAspectReferences( target.Id, "App.Calculator.Reset" ) );
    }

    [Fact]
    public async Task TheEnhancedDeclarationsOfCSharpAndVisualBasicSourceAreTheOnesThatTheSymbolFileNames()
    {
        // Adds a second target, the getter of Total, to the instance, so the Visual Basic
        // auto-property has a declaration to match.
        var (_, target) = await LoadAsync( _symbols.Replace( "</Instance>", @"<Target Target=""M:[App]App.Calculator::get_Total()"" /></Instance>" ) );
        var service = new RoslynCodeParsingService();

        // Keeps only code elements with at least one aspect and yields their full names, so
        // declarations the file does not name, such as Add, drop out.
        IEnumerable<string> EnhancedNames( SyntaxTree tree, Compilation compilation )
            => service.GetEnhancedCodeElements( target.Solution.AspectDb(), tree, compilation, target.Id, CancellationToken.None )!
                .Where( e => e.Aspects.Count > 0 )
                .Select( e => e.Declaration.FullName );

        var csharp = CSharpSyntaxTree.ParseText( _csharp );
        // The C# source has no Total property, so only Reset is expected even though the file also
        // names get_Total.
        Assert.Equal( new[] { "App.Calculator.Reset" }, EnhancedNames( csharp, CSharpCompilation.Create( "App", new[] { csharp } ) ) );

        // The getter of an auto-property has no accessor in the source; it is found under the property.
        var basic = VisualBasicSyntaxTree.ParseText( "Namespace App\nClass Calculator\nSub Reset()\nEnd Sub\nSub Add()\nEnd Sub\nProperty Total As Integer\nEnd Class\nEnd Namespace" );
        Assert.Equal( new[] { "App.Calculator.Reset", "App.Calculator.get_Total" }, EnhancedNames( basic, VisualBasicCompilation.Create( "App", new[] { basic } ) ) );
    }

    [Fact]
    public async Task TheCodeLensOfADeclarationCountsItsAspectsAndItsAnnotations()
    {
        var workspace = new TestSupport.TestWorkspace();
        var document = workspace.AddDocument( LanguageNames.CSharp, _csharp, "App" );
        // The target takes the workspace project's id, so the project GUID in the CodeLens context
        // leads to the target that holds the symbols.
        var (_, target) = await LoadAsync( _symbols, document.Project.Id );

        var languageService = new RoslynLanguageService();
        // These assignments stand in for the imports: the language service gets the workspace; the
        // parsing service gets the solution, the workspace provider and the language service; and
        // the provider gets the parsing service.
        TestSupport.SetImport<Microsoft.VisualStudio.LanguageServices.VisualStudioWorkspace>( languageService, "RoslynWorkspace", workspace );
        var parsing = new RoslynCodeParsingService();
        TestSupport.SetImport<IWorkspaceInfo>( parsing, "WorkspaceInfo", new TestSupport.TestWorkspaceInfo( target.Solution ) );
        TestSupport.SetImport( parsing, "WorkspaceProvider", TestSupport.StartWorkspaceProvider( workspace ) );
        TestSupport.SetImport<ILanguageService>( parsing, "LanguageService", languageService );
        // Initialization starts only after every import of the parsing service has been assigned.
        parsing.BeginInitialize( CancellationToken.None );
        var provider = new SollaRenAspectCodeLensProvider();
        TestSupport.SetImport<ICodeParsingService>( provider, "CodeParsingService", parsing );

        CodeLensDescriptorContext ContextOf( string method )
        {
            // Finds the named method's declaration by its identifier. Single throws unless exactly
            // one method has that name.
            var span = document.GetSyntaxRootAsync().Result!.DescendantNodes().OfType<Microsoft.CodeAnalysis.CSharp.Syntax.MethodDeclarationSyntax>()
                .Single( m => m.Identifier.Text == method ).Span;

            // The context carries the span, plus the project and document GUIDs in its property
            // dictionary, under the keys the provider reads.
            return new CodeLensDescriptorContext(
                new Microsoft.VisualStudio.Text.Span( span.Start, span.Length ),
                new Dictionary<object, object> { ["RoslynProjectIdGuid"] = document.Project.Id.Id.ToString(), ["RoslynDocumentIdGuid"] = document.Id.Id.ToString() } );
        }

        var descriptor = new CodeLensDescriptor { FilePath = document.FilePath };
        var summary = await provider.GetDataPointSummaryAsync( descriptor, ContextOf( "Reset" ), CancellationToken.None );
        // Reset has one aspect from Log and one info from the Cached annotation. Add, which
        // nothing names, reads "0 aspects".
        Assert.Equal( "1 aspect, 1 info", summary.Description );
        Assert.Equal( "0 aspects", ( await provider.GetDataPointSummaryAsync( descriptor, ContextOf( "Add" ), CancellationToken.None ) ).Description );

        var details = await provider.GetDataPointDetailsAsync( descriptor, ContextOf( "Reset" ), CancellationToken.None );
        // The details hold a single entry, the Log aspect, and one of its fields contains that
        // name.
        Assert.Contains( details.Entries.Single().Fields, f => f.Text.Contains( "Log" ) );
    }
}
