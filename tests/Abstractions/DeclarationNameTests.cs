/*
 * Compiles a small generic class with Roslyn and checks the names GetDeclarationInfoName gives its
 * declarations: nested types, fields, events, indexers, overloaded and generic methods with ref,
 * out, array and dynamic parameters, and a conversion operator.
 */
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using PostSharp.VisualStudio.Abstractions.Services.Language;
using Xunit;

namespace PostSharp.VisualStudio.Tests.Abstractions;

public class DeclarationNameTests
{
    private const string _source = @"
namespace N
{
    public class Outer<T>
    {
        public class Inner { }
        public int Field;
        public event System.EventHandler Changed;
        public string this[int i, string s] => s;
        public void M() { }
        public void M<U>( ref int a, out string b, U[,] c, dynamic d ) { b = null; }
        public static explicit operator int( Outer<T> o ) => 0;
    }
}";

    private static INamedTypeSymbol GetOuter()
    {
        var compilation = CSharpCompilation.Create(
            "A",
            new[] { CSharpSyntaxTree.ParseText( _source ) },
            new[] { MetadataReference.CreateFromFile( typeof(object).Assembly.Location ) } );

        // Metadata names mark a generic type's arity with a backtick, so Outer<T> is N.Outer`1.
        return compilation.GetTypeByMetadataName( "N.Outer`1" )!;
    }

    [Fact]
    public void DeclarationsGetStableNames()
    {
        var outer = GetOuter();
        string Name( string member, int index = 0 ) => outer.GetMembers( member )[index].GetDeclarationInfoName();

        Assert.Equal( "N.Outer<T>", outer.GetDeclarationInfoName() );
        Assert.Equal( "N.Outer<T>.Inner", outer.GetTypeMembers( "Inner" ).Single().GetDeclarationInfoName() );
        Assert.Equal( "N.Outer<T>.Field", Name( "Field" ) );
        Assert.Equal( "N.Outer<T>.Changed", Name( "Changed" ) );
        // Roslyn names an indexer "this[]"; the expected name uses Item and lists the parameter
        // types.
        Assert.Equal( "N.Outer<T>.Item(System.Int32, System.String)", Name( "this[]" ) );

        var methods = outer.GetMembers( "M" ).Cast<IMethodSymbol>().ToList();
        // A parameterless method is expected to have no parameter list, while the generic overload
        // keeps ref and out, the array rank, and shows dynamic as System.Object.
        Assert.Equal( "N.Outer<T>.M", methods.Single( m => m.Arity == 0 ).GetDeclarationInfoName() );
        Assert.Equal( "N.Outer<T>.M<U>(ref System.Int32, out System.String, U[,], System.Object)", methods.Single( m => m.Arity == 1 ).GetDeclarationInfoName() );

        // Conversion operators differ by their return type only.
        Assert.Equal( "N.Outer<T>.op_Explicit(N.Outer<T>)~System.Int32", Name( "op_Explicit" ) );
    }

    [Fact]
    public void TheGlobalNamespaceHasNoName()
    {
        // The namespace that contains Outer is N, and the namespace that contains N is the global
        // one.
        Assert.Null( GetOuter().ContainingNamespace.ContainingNamespace.GetDeclarationInfoName() );
    }
}
