/*
 * Checks that MetaSyntaxRewriter turns a C# declaration into code that rebuilds it. The rewriter's
 * output expression is compiled in memory into a Builder class, loaded and run. The node it
 * returns must print the same as the parsed interface once whitespace is normalized, for each
 * Roslyn API version given.
 */
using System;
using System.IO;
using System.Linq;
using Metalama.Framework.Engine.Templating;
using Metalama.Framework.Engine.Utilities.Roslyn;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Xunit;

namespace PostSharp.VisualStudio.Tests.Engine;

public class MetaSyntaxRewriterTests
{
    /// <summary>
    /// The sample covers an attribute, partial, variance, constraints, a base interface, an
    /// indexer, an event, a property, a default parameter value and a method body with a char
    /// literal.
    /// </summary>
    private const string _interface = @"
[Obsolete(""old"")]
public partial interface IStore<in TKey, TValue> : IDisposable where TKey : class, new()
{
    TValue this[TKey key] { get; }
    event EventHandler Changed;
    int Count { get; }
    TValue Get(TKey key, int retries = 3);
    void Clear() => Console.WriteLine('x');
}";

    /// <summary>Compiles the generated expression, runs it, and gives the node it builds.</summary>
    private static SyntaxNode Run( ExpressionSyntax expression )
    {
        // The netstandard and System.Runtime facades come from the Facades folder next to the core
        // library, so the generated code can resolve types forwarded through them.
        var facades = Path.Combine( Path.GetDirectoryName( typeof(object).Assembly.Location )!, "Facades" );
        var compilation = CSharpCompilation.Create(
            "Generated",
            new[] { CSharpSyntaxTree.ParseText( $"public static class Builder {{ public static Microsoft.CodeAnalysis.SyntaxNode Build() => {expression.ToFullString()}; }}" ) },
            new[] { typeof(object), typeof(SyntaxNode), typeof(CSharpSyntaxNode), typeof(System.Collections.Immutable.ImmutableArray) }
                .Select( t => MetadataReference.CreateFromFile( t.Assembly.Location ) )
                .Concat( new[] { "netstandard.dll", "System.Runtime.dll" }.Select( f => MetadataReference.CreateFromFile( Path.Combine( facades, f ) ) ) ),
            new CSharpCompilationOptions( OutputKind.DynamicallyLinkedLibrary ) );

        using var stream = new MemoryStream();
        var result = compilation.Emit( stream );
        // On failure the diagnostics become the assertion message.
        Assert.True( result.Success, string.Join( Environment.NewLine, result.Diagnostics ) );

        // The emitted bytes load into this process, so Build creates nodes with the Roslyn already
        // loaded here.
        return (SyntaxNode) System.Reflection.Assembly.Load( stream.ToArray() ).GetType( "Builder" )!.GetMethod( "Build" )!.Invoke( null, null )!;
    }

    [Theory]
    [InlineData( nameof(RoslynApiVersion.V4_0_1) )]
    [InlineData( nameof(RoslynApiVersion.V4_4_0) )]
    [InlineData( nameof(RoslynApiVersion.V4_8_0) )]
    public void TheCodeMadeOfAnInterfaceRebuildsTheSameInterface( string version )
    {
        var declaration = CSharpSyntaxTree.ParseText( _interface ).GetRoot().DescendantNodes().OfType<InterfaceDeclarationSyntax>().Single();

        // InlineData passes version names, which are parsed back to the enum here.
        var expression = (ExpressionSyntax) new MetaSyntaxRewriter( (RoslynApiVersion) Enum.Parse( typeof(RoslynApiVersion), version ) ).Visit( declaration )!;

        // Normalizing whitespace on both sides compares tokens and structure, not the original
        // spacing.
        Assert.Equal( declaration.NormalizeWhitespace().ToFullString(), Run( expression ).NormalizeWhitespace().ToFullString() );
    }
}
