/*
 * Applies the Roslyn rewriters of transformation specs to in-memory documents and checks the
 * resulting source text. Each test builds a test workspace with one document and finds the code
 * element of a chosen syntax node through the language service. It then builds a spec and hands it
 * to RewriteAsync, which asks the adapter of the document's language for a rewriter and runs it
 * over the whole current solution. Assertions then look in the rewritten text for the added
 * attributes, usings or imports, and members.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using VB = Microsoft.CodeAnalysis.VisualBasic.Syntax;
using PostSharp.VisualStudio.Abstractions.Services.Language;
using PostSharp.VisualStudio.Abstractions.Services.Language.TransformationSpecs;
using PostSharp.VisualStudio.Package.Services.Language;
using Xunit;

namespace PostSharp.VisualStudio.Tests.Package;

public class CodeRewriteTests
{
    /// <summary>
    /// The cast assumes the adapter returns a Roslyn-based enhancer for the spec. The rewrite
    /// yields a new solution, so the text is read from it by the document's id, not from the
    /// document passed in.
    /// </summary>
    private static async Task<string> RewriteAsync( TestSupport.TestWorkspace workspace, Document document, ICodeEnhancementSpec spec, ILanguageService languageService )
    {
        var adapter = languageService.GetLanguageAdapter( document.Project.Language );
        var enhancer = (IRoslynCodeEnhancer) await adapter.GetRewriterAsync( spec, CancellationToken.None );
        var solution = await enhancer.RewriteAsync( workspace.CurrentSolution, CancellationToken.None );

        return ( await solution.GetDocument( document.Id )!.GetTextAsync() ).ToString();
    }

    /// <summary>
    /// Tests call this instead of constructing the service directly, so that StartBackstage always
    /// runs before a RoslynLanguageService exists.
    /// </summary>
    private static RoslynLanguageService CreateLanguageService()
    {
        TestSupport.StartBackstage();

        return new RoslynLanguageService();
    }

    [Fact]
    public async Task ACustomAttributeIsAddedToACSharpClassWithItsUsings()
    {
        var languageService = CreateLanguageService();
        using var workspace = new TestSupport.TestWorkspace();
        // Class Other comes before C so that the position check below can tell an attribute placed
        // on C from one placed on the first class in the file.
        var document = workspace.AddDocument( LanguageNames.CSharp, "namespace N\n{\n    class Other { }\n\n    class C\n    {\n    }\n}\n" );
        var element = await TestSupport.GetCodeElementAsync( document, n => n is ClassDeclarationSyntax { Identifier.Text: "C" }, languageService );

        // One named property Level with value 2, one positional argument "x" and one namespace to
        // import. The expected text puts the positional argument first: [Log("x", Level = 2)].
        var spec = new AddCustomAttributeSpec(
            "C",
            new AttributeDescription( "Log", ImmutableList.Create( new AttributePropertyDescription( "Level", "2" ) ), ImmutableList.Create( "\"x\"" ), ImmutableList.Create( "Acme.Logging" ) ),
            element );

        // The caption is built from the attribute name Log and the target name C passed as the
        // spec's first argument.
        Assert.Equal( "Add custom attribute [Log] to C.", spec.Caption );

        var text = await RewriteAsync( workspace, document, spec, languageService );

        Assert.Contains( "using Acme.Logging;", text );
        Assert.Contains( "[Log(\"x\", Level = 2)]", text );
        // The attribute must come after class Other and before class C, which places it on C.
        Assert.True( text.IndexOf( "[Log" ) > text.IndexOf( "class Other" ) && text.IndexOf( "[Log" ) < text.IndexOf( "class C" ) );
    }

    [Fact]
    public async Task ACustomAttributeIsAddedToAVisualBasicMethodAndKeywordsAreBracketed()
    {
        var languageService = CreateLanguageService();
        using var workspace = new TestSupport.TestWorkspace();
        var document = workspace.AddDocument( LanguageNames.VisualBasic, "Class C\n    Sub M()\n    End Sub\nEnd Class\n" );
        var element = await TestSupport.GetCodeElementAsync( document, n => n is VB.MethodStatementSyntax, languageService );

        var text = await RewriteAsync(
            workspace,
            document,
            new AddCustomAttributeSpec( "M", new AttributeDescription( "Default", arguments: ImmutableList.Create( "1" ), imports: ImmutableList.Create( "Acme" ) ), element ),
            languageService );

        Assert.Contains( "Imports Acme", text );
        // Default is a Visual Basic keyword, so the attribute name is expected bracketed as
        // [Default] inside VB's angle-bracket attribute list, with the argument in parentheses.
        Assert.Contains( "<[Default](1)>", text );
        Assert.True( text.IndexOf( "<[Default]" ) < text.IndexOf( "Sub M" ) );
    }

    [Fact]
    public async Task AMethodBecomesAXamlCommand()
    {
        var languageService = CreateLanguageService();
        using var workspace = new TestSupport.TestWorkspace();
        var document = workspace.AddDocument( LanguageNames.CSharp, "class ViewModel\n{\n    void Refresh() { }\n}\n" );
        var element = await TestSupport.GetCodeElementAsync( document, n => n is MethodDeclarationSyntax, languageService );
        // The C# adapter singleton's WorkspaceService import is pointed at the test workspace
        // before this rewrite runs.
        TestSupport.SetImport<Microsoft.VisualStudio.LanguageServices.VisualStudioWorkspace>( PostSharp.VisualStudio.Package.Services.Language.CSharp.CSharpLanguageAdapter.Instance, "WorkspaceService", workspace );

        // Both flags of AddCommandSpec are true here. The assertions expect a System.Windows.Input
        // using, a [NotifyPropertyChanged] attribute, an ICommand named RefreshCommand and a
        // CanRefresh member derived from the method name Refresh.
        var text = await RewriteAsync( workspace, document, new AddCommandSpec( true, true, element ), languageService );

        Assert.Contains( "using System.Windows.Input;", text );
        Assert.Contains( "[NotifyPropertyChanged]", text );
        Assert.Contains( "ICommand RefreshCommand", text );
        Assert.Contains( "CanRefresh", text );
    }
}
