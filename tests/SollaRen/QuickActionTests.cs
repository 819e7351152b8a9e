/*
 * Exercises quick actions end to end on one C# source. The tests cover which actions each
 * declaration is offered, how the light bulb surfaces them once smart tags are on, how applying a
 * parameter contract rewrites the code, and how visibility choices are stored in the registry.
 * Fixture wires a QuickActionProvider with a filter evaluator, a visibility manager that keeps
 * every action's default, and four rules. It then builds evaluation contexts from syntax nodes of
 * that source. The provider's initialization is begun in Fixture's constructor and must be awaited
 * before actions are requested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.CodeRefactorings;
using System.Reflection;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.SollaRen.View.SuggestedActions;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.Options;
using PostSharp.VisualStudio.Abstractions.Services.Language;
using PostSharp.VisualStudio.Package.Services.Language;
using PostSharp.VisualStudio.SollaRen.Services;
using PostSharp.VisualStudio.SollaRen.Services.QuickAction;
using PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Domain;
using PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Domain.Contracts;
using PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Threading;
using Xunit;

namespace PostSharp.VisualStudio.Tests.SollaRen;

[Collection( "Own services" )]
public class QuickActionTests
{
    /// <summary>
    /// The source declares AggregatableAttribute and ChildAttribute itself, so no other reference
    /// is needed for Order to be marked Aggregatable and Owner to be marked Child. Rename returns
    /// nothing while Count returns a value, which the filtering test relies on.
    /// </summary>
    private const string _source = @"
namespace PostSharp.Patterns.Model { class AggregatableAttribute : System.Attribute { } class ChildAttribute : System.Attribute { } }
namespace App
{
    class Customer { }

    [PostSharp.Patterns.Model.Aggregatable]
    class Order
    {
        public Customer Customer { get; set; }
        [PostSharp.Patterns.Model.Child] public Customer Owner { get; set; }
        void Rename( string name ) { }
        int Count() => 0;
    }
}";

    /// <summary>The user's choices: every action shows where it is offered by default.</summary>
    private sealed class DefaultVisibility : IQuickActionVisibilityManager
    {
        /// <summary>
        /// Each action keeps the visibility it declares as its default, so what is offered depends
        /// only on the rules and filters.
        /// </summary>
        public QuickActionVisibility GetVisibility( IQuickAction quickAction ) => quickAction.DefaultVisibility;

        /// <summary>
        /// Any attempt to change a choice fails the test, matching IsReadOnly being true.
        /// </summary>
        public void SetVisibility( IQuickAction quickAction, QuickActionVisibility visibility ) => throw new NotSupportedException();

        public bool IsReadOnly => true;
    }

    /// <summary>
    /// Every test builds its own Fixture, so each gets a new workspace, document, provider and
    /// language service.
    /// </summary>
    private sealed class Fixture
    {
        public Fixture()
        {
            TestSupport.StartBackstage();
            // The provider and language service are created only after StartBackstage has run.
            this.Provider = new QuickActionProvider();
            this.LanguageService = new RoslynLanguageService();
            // Workspace is set by its property initializer, which runs before this constructor
            // body, so it can already be used here.
            this.Document = this.Workspace.AddDocument( LanguageNames.CSharp, _source, "App" );
            TestSupport.SetImport<Microsoft.VisualStudio.LanguageServices.VisualStudioWorkspace>( this.LanguageService, "RoslynWorkspace", this.Workspace );

            var evaluator = new RoslynQuickActionFilterEvaluator();
            // The evaluator reads workspace information from a TestWorkspaceInfo; it is then
            // handed to the provider as its context evaluator.
            TestSupport.SetImport<IWorkspaceInfo>( evaluator, "WorkspaceInfo", new TestSupport.TestWorkspaceInfo() );
            TestSupport.SetImport<IQuickActionContextFilterEvaluator>( this.Provider, "QuickActionContextEvaluator", evaluator );
            TestSupport.SetImport<IQuickActionVisibilityManager>( this.Provider, "QuickActionVisibilityManager", new DefaultVisibility() );
            // Only these four rules are registered, so every caption asserted below comes from one
            // of them.
            TestSupport.SetImport<IReadOnlyList<IQuickActionRule>>(
                this.Provider,
                "QuickActionRules",
                new IQuickActionRule[]
                {
                    new NotifyPropertyChangedActionDiagnosticActionRule(),
                    new MemberRelationshipActionDiagnosticActionRule(),
                    new RequiredContractQuickActionDiagnosticActionRule(),
                    new DispatchedActionDiagnosticActionRule()
                } );
            // All imports above are set before this call; completion is awaited by OfferedAsync or
            // by the tests themselves.
            this.Provider.BeginInitialize( CancellationToken.None );
        }

        public TestSupport.TestWorkspace Workspace { get; } = new();

        public Document Document { get; }

        public RoslynLanguageService LanguageService { get; }

        public QuickActionProvider Provider { get; }

        /// <summary>
        /// Takes the first node in document order that matches, so each predicate must single out
        /// its declaration. The context combines the node's declared symbol, the semantic model,
        /// the node, an evaluation cache and the solution.
        /// </summary>
        public async Task<QuickActionContext> ContextAsync( Func<SyntaxNode, bool> isDeclaration )
        {
            var root = ( await this.Document.GetSyntaxRootAsync() )!;
            var model = ( await this.Document.GetSemanticModelAsync() )!;
            var node = root.DescendantNodes().First( isDeclaration );

            // A new QuickActionEvaluationCache per context, so nothing cached by one request is
            // seen by the next.
            return RoslynContextFactory.CreateContextNonUI( model.GetDeclaredSymbol( node ), model, node, new QuickActionEvaluationCache( "test" ), this.LanguageService, this.Document.Project.Solution );
        }

        public async Task<IEnumerable<string>> OfferedAsync( Func<SyntaxNode, bool> isDeclaration )
        {
            await this.Provider.WhenInitializedAsync( CancellationToken.None );

            // Captions are sorted so the assertions do not depend on the order of the rules.
            return ( await this.Provider.GetEligibleActionsAsync( await this.ContextAsync( isDeclaration ), CancellationToken.None ) ).Select( a => a.Caption ).OrderBy( c => c ).ToList();
        }
    }

    /// <summary>The quick actions of the declaration at the light bulb's span, as the provider offers them.</summary>
    private sealed class ActionsAtSpan : IActionInstancesViewModelProvider
    {
        private readonly Fixture _fixture;

        public ActionsAtSpan( Fixture fixture ) => this._fixture = fixture;

        /// <summary>
        /// Finds the method whose identifier span equals the refactoring location's span, builds
        /// its context and asks the provider for its action instances.
        /// </summary>
        public async ValueTask<IEnumerable<IQuickActionInstance>?> GetQuickActionInstancesAsync(
            CodeRefactoringContext refactoringContext, SemanticModel semanticModel, SyntaxNode syntaxRoot, Location refactoringLocation, CancellationToken cancellationToken )
            => await this._fixture.Provider.GetActionInstancesViewModelAsync(
                await this._fixture.ContextAsync( n => n is MethodDeclarationSyntax m && m.Identifier.Span == refactoringLocation.SourceSpan ),
                cancellationToken );
    }

    [Fact]
    public async Task TheLightBulbOffersTheActionsOfADeclarationOnceSmartTagsAreTurnedOn()
    {
        var fixture = new Fixture();
        await fixture.Provider.WhenInitializedAsync( CancellationToken.None );
        var options = await TestSupport.ServiceAsync<IEditorOptions>();
        var lightBulb = new PostSharpCodeRefactoringProvider();
        // Reflection reaches the refactoring provider's private _services so the actions source
        // and editor options can be injected before they are initialized.
        var services = (AsyncInitializedObject) typeof(PostSharpCodeRefactoringProvider).GetField( "_services", BindingFlags.Instance | BindingFlags.NonPublic )!.GetValue( lightBulb )!;
        TestSupport.SetImport<IActionInstancesViewModelProvider>( services, "ActionInstancesViewModelProvider", new ActionsAtSpan( fixture ) );
        TestSupport.SetImport( services, "EditorOptions", options );
        services.BeginInitialize( CancellationToken.None );
        await services.WhenInitializedAsync( CancellationToken.None );

        async Task<List<string>> OfferedAsync()
        {
            var root = ( await fixture.Document.GetSyntaxRootAsync() )!;
            // Rename's identifier span, the span ActionsAtSpan looks for.
            var span = root.DescendantNodes().OfType<MethodDeclarationSyntax>().First( m => m.Identifier.Text == "Rename" ).Identifier.Span;
            var offered = new List<string>();
            // The register callback of the context collects the Title of every code action the
            // light bulb offers.
            await lightBulb.ComputeRefactoringsAsync( new CodeRefactoringContext( fixture.Document, span, action => offered.Add( action.Title ), CancellationToken.None ) );

            return offered;
        }

        // Before ShowSmartTags is set, the light bulb offers nothing for Rename.
        Assert.Empty( await OfferedAsync() );

        var editable = (IEditorOptions) options.GetEditable();
        editable.ShowSmartTags = true;
        editable.Save();

        // Once ShowSmartTags is saved, a single Add aspect... entry is offered rather than the
        // individual action captions.
        Assert.Equal( new[] { "Add aspect..." }, await OfferedAsync() );
    }

    [Fact]
    public async Task EachDeclarationIsOfferedTheActionsOfTheRulesWhoseTargetsAndFiltersItMatches()
    {
        var fixture = new Fixture();

        // Order carries Aggregatable and is offered only Implement INotifyPropertyChanged.
        Assert.Equal( new[] { "Implement INotifyPropertyChanged" }, await fixture.OfferedAsync( n => n is ClassDeclarationSyntax { Identifier.Text: "Order" } ) );
        // Customer has no relationship attribute, so it gets all three relationship choices plus a
        // contract.
        Assert.Equal(
            new[] { "Add a contract", "Mark as a child of the object", "Mark as a reference to an independent object", "Mark as the parent of the object" },
            await fixture.OfferedAsync( n => n is PropertyDeclarationSyntax { Identifier.Text: "Customer" } ) );
        // Matches Rename's name parameter, the first parameter in the source; a parameter is
        // offered only a contract.
        Assert.Equal( new[] { "Add a contract" }, await fixture.OfferedAsync( n => n is ParameterSyntax ) );
        // Rename returns nothing and is offered the thread-dispatching action.
        Assert.Equal( new[] { "Run on the object's thread" }, await fixture.OfferedAsync( n => n is MethodDeclarationSyntax { Identifier.Text: "Rename" } ) );

        // A member that already has its relationship, and a method that returns a value, are filtered out.
        Assert.Equal( new[] { "Add a contract" }, await fixture.OfferedAsync( n => n is PropertyDeclarationSyntax { Identifier.Text: "Owner" } ) );
        Assert.Empty( await fixture.OfferedAsync( n => n is MethodDeclarationSyntax { Identifier.Text: "Count" } ) );
    }

    [Fact]
    public async Task ApplyingTheContractOfAParameterAddsItsAttributeToTheSource()
    {
        var fixture = new Fixture();
        await fixture.Provider.WhenInitializedAsync( CancellationToken.None );
        // Context for Rename's name parameter, for which the filtering test expects exactly one
        // action.
        var context = await fixture.ContextAsync( n => n is ParameterSyntax );
        var action = ( await fixture.Provider.GetEligibleActionsAsync( context, CancellationToken.None ) ).Single();

        // The instance's LanguageService import is pointed at the fixture's service, which is
        // started before rewriters are requested.
        var instance = (IPreviewableQuickActionInstance) await action.CreateInstanceAsync( context, CancellationToken.None );
        TestSupport.SetImport<ILanguageService>( instance, "LanguageService", fixture.LanguageService );
        fixture.LanguageService.BeginInitialize( CancellationToken.None );
        // Single asserts that applying this one contract needs exactly one rewriter.
        var rewriter = (IRoslynCodeEnhancer) ( await instance.GetCodeRewritersAsync( CancellationToken.None ) ).Single();
        var solution = await rewriter.RewriteAsync( fixture.Workspace.CurrentSolution, CancellationToken.None );
        var text = ( await solution.GetDocument( fixture.Document.Id )!.GetTextAsync() ).ToString();

        // The exact expected text includes how whitespace around the parameter list ends up after
        // rewriting.
        Assert.Contains( "void Rename([Required] string name )", text );
        Assert.Contains( "using PostSharp.Patterns.Contracts;", text );
        // The instance's caption names the specific contract, unlike the action's Add a contract.
        Assert.Equal( "Require a non-null and non-whitespace value", ( (IQuickActionInstance) instance ).Caption );
    }

    [Fact]
    public async Task TheFeaturedAndHiddenChoicesAreKeptInTheRegistry()
    {
        TestSupport.StartBackstage();
        // The options service is disposed at the end of the test through using.
        using var store = new TestSupport.TestOptionsService();
        // QuickInfoVisibility names the registry subkey under which the choices are written.
        var manager = new VisibilityManager( "QuickInfoVisibility" );
        TestSupport.SetImport<IOptionsService>( manager, "OptionsService", store );
        manager.BeginInitialize( CancellationToken.None );
        await manager.WhenInitializedAsync( CancellationToken.None );

        // Visibilities are written and read back as enum member names in strings.
        manager.SetVisibility( "Required", nameof(QuickActionVisibility.Featured) );
        manager.SetVisibility( "Child", nameof(QuickActionVisibility.Hidden) );

        Assert.Equal( "Featured", store.RegistryKey!.OpenSubKey( "QuickInfoVisibility" )!.GetValue( "Required" ) );
        // A name never set reads back as null rather than a default visibility.
        Assert.Equal( ("Featured", "Hidden", null), (manager.GetVisibility( "Required" ), manager.GetVisibility( "Child" ), manager.GetVisibility( "Parent" )) );
    }
}
