/*
 * Maps C# declaration nodes to names, locations and symbols. The name visitor turns a declaration
 * into a key, a simple name with arity and parameter types, that stays equal across edits
 * elsewhere, so a node can be matched again in a newer tree. The location visitor points at the
 * name token instead of the whole node. The converter asks the semantic model for the declared
 * symbol, walking up the parents when asked.
 */
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Package.Services.Language.CSharp;

/// <summary>
/// Names a declaration node so that it can be found again in a newer tree: the simple name, with the
/// arity of generic types and the parameter types of overloadable members.
/// </summary>
[Immutable]
internal class CSharpSyntaxNodeNameVisitor : CSharpSyntaxVisitor<string>
{
    /// <summary>
    /// Generic arity in the metadata style: class Foo&lt;T, U&gt; gives "`2", and a declaration
    /// without type parameters gives "".
    /// </summary>
    private static string Arity( TypeParameterListSyntax? list ) => list == null ? "" : "`" + list.Parameters.Count;

    /// <summary>
    /// Parameter types are used as written, so M(int a, List&lt;string&gt; b) gives
    /// "(int,List&lt;string&gt;)" and an empty list gives "()"; a parameter with no type adds an
    /// empty entry. Types spelled differently, such as with a namespace prefix, give different
    /// names.
    /// </summary>
    private static string Parameters( BaseParameterListSyntax? list )
        => list == null ? "" : "(" + string.Join( ",", list.Parameters.Select( p => p.Type?.ToString() ?? "" ) ) + ")";

    /// <summary>
    /// Any node kind with no override is named by its kind, for example "CompilationUnit", so
    /// siblings of the same kind get the same name.
    /// </summary>
    public override string DefaultVisit( SyntaxNode node ) => node.Kind().ToString();

    /// <summary>
    /// The dotted name as written, for example "A.B" for namespace A.B.
    /// </summary>
    public override string VisitNamespaceDeclaration( NamespaceDeclarationSyntax node ) => node.Name.ToString();

    public override string VisitFileScopedNamespaceDeclaration( FileScopedNamespaceDeclarationSyntax node ) => node.Name.ToString();

    public override string VisitClassDeclaration( ClassDeclarationSyntax node ) => node.Identifier.Text + Arity( node.TypeParameterList );

    public override string VisitStructDeclaration( StructDeclarationSyntax node ) => node.Identifier.Text + Arity( node.TypeParameterList );

    public override string VisitInterfaceDeclaration( InterfaceDeclarationSyntax node ) => node.Identifier.Text + Arity( node.TypeParameterList );

    public override string VisitRecordDeclaration( RecordDeclarationSyntax node ) => node.Identifier.Text + Arity( node.TypeParameterList );

    /// <summary>
    /// Enums cannot be generic, so no arity is added.
    /// </summary>
    public override string VisitEnumDeclaration( EnumDeclarationSyntax node ) => node.Identifier.Text;

    public override string VisitDelegateDeclaration( DelegateDeclarationSyntax node ) => node.Identifier.Text + Arity( node.TypeParameterList );

    public override string VisitEnumMemberDeclaration( EnumMemberDeclarationSyntax node ) => node.Identifier.Text;

    /// <summary>
    /// A field with several variables is named by all of them: int a, b; gives "a,b".
    /// </summary>
    public override string VisitFieldDeclaration( FieldDeclarationSyntax node ) => string.Join( ",", node.Declaration.Variables.Select( v => v.Identifier.Text ) );

    public override string VisitEventFieldDeclaration( EventFieldDeclarationSyntax node ) => string.Join( ",", node.Declaration.Variables.Select( v => v.Identifier.Text ) );

    public override string VisitVariableDeclarator( VariableDeclaratorSyntax node ) => node.Identifier.Text;

    public override string VisitPropertyDeclaration( PropertyDeclarationSyntax node ) => node.Identifier.Text;

    public override string VisitEventDeclaration( EventDeclarationSyntax node ) => node.Identifier.Text;

    /// <summary>
    /// Indexers have no name of their own, so the parameter types tell them apart: this[int i,
    /// string s] gives "this[int,string]".
    /// </summary>
    public override string VisitIndexerDeclaration( IndexerDeclarationSyntax node ) => "this[" + string.Join( ",", node.ParameterList.Parameters.Select( p => p.Type?.ToString() ) ) + "]";

    /// <summary>
    /// Overloads differ by arity and parameter types: void M&lt;T&gt;(int x) gives "M`1(int)".
    /// </summary>
    public override string VisitMethodDeclaration( MethodDeclarationSyntax node )
        => node.Identifier.Text + Arity( node.TypeParameterList ) + Parameters( node.ParameterList );

    /// <summary>
    /// A static constructor and a parameterless instance constructor would otherwise clash; they
    /// give ".cctor()" and ".ctor()".
    /// </summary>
    public override string VisitConstructorDeclaration( ConstructorDeclarationSyntax node )
        => ( node.Modifiers.Any( SyntaxKind.StaticKeyword ) ? ".cctor" : ".ctor" ) + Parameters( node.ParameterList );

    /// <summary>
    /// The identifier of a destructor is the class name, so ~C() gives "~C".
    /// </summary>
    public override string VisitDestructorDeclaration( DestructorDeclarationSyntax node ) => "~" + node.Identifier.Text;

    /// <summary>
    /// operator +(C a, C b) gives "operator+(C,C)".
    /// </summary>
    public override string VisitOperatorDeclaration( OperatorDeclarationSyntax node ) => "operator" + node.OperatorToken.Text + Parameters( node.ParameterList );

    /// <summary>
    /// implicit operator int(C c) gives "implicit operator int(C)".
    /// </summary>
    public override string VisitConversionOperatorDeclaration( ConversionOperatorDeclarationSyntax node )
        => node.ImplicitOrExplicitKeyword.Text + " operator " + node.Type + Parameters( node.ParameterList );

    /// <summary>
    /// An accessor is named by its keyword, such as "get" or "add", which is unique within its
    /// parent.
    /// </summary>
    public override string VisitAccessorDeclaration( AccessorDeclarationSyntax node ) => node.Keyword.Text;

    public override string VisitParameter( ParameterSyntax node ) => node.Identifier.Text;
}

/// <summary>
/// Gives the location of the name of a declaration node.
/// </summary>
[Immutable]
internal class CSharpIdentifierLocationVisitor : CSharpSyntaxVisitor<Location>
{
    /// <summary>
    /// Nodes without a name token point at their whole span.
    /// </summary>
    public override Location DefaultVisit( SyntaxNode node ) => node.GetLocation();

    public override Location VisitNamespaceDeclaration( NamespaceDeclarationSyntax node ) => node.Name.GetLocation();

    public override Location VisitClassDeclaration( ClassDeclarationSyntax node ) => node.Identifier.GetLocation();

    public override Location VisitStructDeclaration( StructDeclarationSyntax node ) => node.Identifier.GetLocation();

    public override Location VisitInterfaceDeclaration( InterfaceDeclarationSyntax node ) => node.Identifier.GetLocation();

    public override Location VisitRecordDeclaration( RecordDeclarationSyntax node ) => node.Identifier.GetLocation();

    public override Location VisitEnumDeclaration( EnumDeclarationSyntax node ) => node.Identifier.GetLocation();

    public override Location VisitDelegateDeclaration( DelegateDeclarationSyntax node ) => node.Identifier.GetLocation();

    public override Location VisitEnumMemberDeclaration( EnumMemberDeclarationSyntax node ) => node.Identifier.GetLocation();

    public override Location VisitVariableDeclarator( VariableDeclaratorSyntax node ) => node.Identifier.GetLocation();

    public override Location VisitPropertyDeclaration( PropertyDeclarationSyntax node ) => node.Identifier.GetLocation();

    public override Location VisitEventDeclaration( EventDeclarationSyntax node ) => node.Identifier.GetLocation();

    /// <summary>
    /// An indexer has no identifier, so it points at its this keyword.
    /// </summary>
    public override Location VisitIndexerDeclaration( IndexerDeclarationSyntax node ) => node.ThisKeyword.GetLocation();

    public override Location VisitMethodDeclaration( MethodDeclarationSyntax node ) => node.Identifier.GetLocation();

    /// <summary>
    /// The identifier of a constructor is the class name written in it.
    /// </summary>
    public override Location VisitConstructorDeclaration( ConstructorDeclarationSyntax node ) => node.Identifier.GetLocation();

    public override Location VisitDestructorDeclaration( DestructorDeclarationSyntax node ) => node.Identifier.GetLocation();

    /// <summary>
    /// An operator points at its operator token, such as +.
    /// </summary>
    public override Location VisitOperatorDeclaration( OperatorDeclarationSyntax node ) => node.OperatorToken.GetLocation();

    /// <summary>
    /// A conversion operator points at the type it converts to.
    /// </summary>
    public override Location VisitConversionOperatorDeclaration( ConversionOperatorDeclarationSyntax node ) => node.Type.GetLocation();

    public override Location VisitAccessorDeclaration( AccessorDeclarationSyntax node ) => node.Keyword.GetLocation();

    public override Location VisitParameter( ParameterSyntax node ) => node.Identifier.GetLocation();
}

/// <summary>
/// Gives the symbol that a node declares, or, when asked, that the nearest declaring ancestor declares.
/// </summary>
internal static class CSharpSyntaxNodeToSymbolConverter
{
    /// <summary>
    /// Starts at the node and moves to each parent until a symbol is found or the root is passed;
    /// without findSymbolInAncestors only the node itself is asked, and its result, null or not, is
    /// returned.
    /// </summary>
    public static ISymbol? ToSymbol( SyntaxNode node, SemanticModel semanticModel, bool findSymbolInAncestors, CancellationToken cancellationToken )
    {
        for ( var current = node; current != null; current = current.Parent )
        {
            // A field declaration can hold several variables, so the symbol of the first variable
            // stands for the whole declaration.
            var symbol = current switch
            {
                BaseFieldDeclarationSyntax field => semanticModel.GetDeclaredSymbol( field.Declaration.Variables.First(), cancellationToken ),
                _ => semanticModel.GetDeclaredSymbol( current, cancellationToken )
            };

            if ( symbol != null || !findSymbolInAncestors )
            {
                return symbol;
            }
        }

        // Reached only when no node up to the root declares a symbol.
        return null;
    }
}
