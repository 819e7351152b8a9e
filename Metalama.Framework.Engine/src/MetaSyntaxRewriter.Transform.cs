/*
 * Rewrites C# syntax into the expression that rebuilds it through SyntaxFactory calls. Visit sends
 * each node marked for transformation to TransformNode, which finds the factory overload by
 * reflection and turns every component into an argument through TransformValue. Tokens, token
 * lists, absent nodes and node lists go to the Transform overloads and CreateList, which visit
 * child nodes in turn, so the whole tree is rebuilt recursively. The only mutable state is
 * _indentLevel, raised and lowered around each call's arguments so that nested calls sit one step
 * deeper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Metalama.Framework.Engine.CompileTime;
using Metalama.Framework.Engine.Utilities.Roslyn;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Metalama.Framework.Engine.Templating
{
    /// <summary>
    /// Turns syntax into the expression that builds it with <see cref="SyntaxFactory"/>: each node becomes a call of
    /// the factory method of its kind, with one argument, on its own line, for each of its components.
    /// </summary>
    internal partial class MetaSyntaxRewriter
    {
        /// <summary>
        /// Nesting depth of the factory call whose arguments are being built; each level is four
        /// spaces of indentation, so level 2 gives eight spaces.
        /// </summary>
        private int _indentLevel;

        public MetaSyntaxRewriter( RoslynApiVersion targetApiVersion )
        {
            this.TargetApiVersion = targetApiVersion;
        }

        /// <summary>The version of the compiler API that the generated code is compiled against.</summary>
        protected RoslynApiVersion TargetApiVersion { get; }

        protected void Indent() => this._indentLevel++;

        protected void Unindent() => this._indentLevel--;

        protected SyntaxTrivia GetIndentation() => SyntaxFactory.Whitespace( new string( ' ', this._indentLevel * 4 ) );

        protected SyntaxTrivia GetLineBreak() => SyntaxFactory.EndOfLine( "\n" );

        /// <summary>Every node is transformed, unless a derived rewriter says otherwise.</summary>
        protected virtual TransformationKind GetTransformationKind( SyntaxNode node ) => TransformationKind.Transform;

        /// <summary>
        /// Null input, interface and record declarations, and nodes that GetTransformationKind does
        /// not mark Transform are left to base.Visit; every other node becomes a factory call.
        /// </summary>
        public override SyntaxNode? Visit( SyntaxNode? node )
            => node is null or InterfaceDeclarationSyntax or RecordDeclarationSyntax || this.GetTransformationKind( node ) != TransformationKind.Transform
                ? base.Visit( node )
                : this.TransformNode( node );

        /// <summary>
        /// An interface declaration marked Transform goes to TransformInterfaceDeclaration rather
        /// than the reflection path of TransformNode.
        /// </summary>
        public override SyntaxNode? VisitInterfaceDeclaration( InterfaceDeclarationSyntax node )
            => this.GetTransformationKind( node ) == TransformationKind.Transform
                ? this.TransformInterfaceDeclaration( node )
                : base.VisitInterfaceDeclaration( node );

        /// <summary>
        /// By default a record gets the same reflection-based factory call as any other node; a
        /// derived rewriter can replace this.
        /// </summary>
        protected virtual ExpressionSyntax TransformRecordDeclaration( RecordDeclarationSyntax node ) => this.TransformNode( node );

        /// <summary>
        /// A null node becomes default(T) typed with T; otherwise Visit must return an
        /// ExpressionSyntax, or the cast throws.
        /// </summary>
        protected ExpressionSyntax Transform<T>( T? node )
            where T : SyntaxNode
            => node == null ? Default( typeof(T) ) : (ExpressionSyntax) this.Visit( node )!;

        protected ExpressionSyntax Transform<T>( SyntaxList<T> list )
            where T : SyntaxNode
            => this.CreateList( "List", typeof(T), list.Select( n => (SyntaxNodeOrToken) n ) );

        /// <summary>
        /// GetWithSeparators interleaves the separator tokens, so the list a, b comes out as a,
        /// comma token, b, and the comma is rebuilt as its own Token call.
        /// </summary>
        protected ExpressionSyntax Transform<T>( SeparatedSyntaxList<T> list )
            where T : SyntaxNode
            => this.CreateList( "SeparatedList", typeof(T), list.GetWithSeparators() );

        protected ExpressionSyntax Transform( SyntaxTokenList list )
            => SyntaxFactory.InvocationExpression( MetaSyntaxFactory.SyntaxFactoryMethod( nameof(SyntaxFactory.TokenList) ) )
                .WithArgumentList( SyntaxFactory.ArgumentList( SyntaxFactory.SeparatedList( list.Select( t => SyntaxFactory.Argument( this.Transform( t ) ) ) ) ) );

        protected ExpressionSyntax Transform( SyntaxToken token )
        {
            switch ( token.Kind() )
            {
                case SyntaxKind.None:
                    // A default token has kind None and turns into default(SyntaxToken).
                    return Default( typeof(SyntaxToken) );

                case SyntaxKind.IdentifierToken:
                    return Invoke( nameof(SyntaxFactory.Identifier), StringLiteral( token.ValueText ) );

                // For example the token 0x10 becomes Literal("0x10", 0x10), so the rebuilt token
                // keeps the hex spelling and also has the int value.
                case SyntaxKind.NumericLiteralToken or SyntaxKind.StringLiteralToken or SyntaxKind.CharacterLiteralToken:
                    // The text keeps the way the literal is written, and the token itself, as a literal of the generated
                    // code, gives the value of the right type.
                    return Invoke( nameof(SyntaxFactory.Literal), StringLiteral( token.Text ), SyntaxFactory.LiteralExpression( LiteralKind( token ), token.WithoutTrivia() ) );

                default:
                    // Keywords and punctuation need only their kind: a semicolon becomes
                    // Token(SyntaxKind.SemicolonToken).
                    return Invoke( nameof(SyntaxFactory.Token), SyntaxKindMember( token.Kind() ) );
            }
        }

        /// <summary>
        /// Calls the factory method named after the node's type whose parameters are the node's components, taking the
        /// one with the most components.
        /// </summary>
        protected ExpressionSyntax TransformNode( SyntaxNode node )
        {
            // The factory name is the node's type name without the Syntax suffix, e.g.
            // BinaryExpressionSyntax gives BinaryExpression.
            var factoryName = node.GetType().Name.Substring( 0, node.GetType().Name.Length - "Syntax".Length );

            // Case-insensitive keys let a parameter named left match the property Left.
            var properties = node.GetType()
                .GetProperties( BindingFlags.Public | BindingFlags.Instance )
                .ToDictionary( p => p.Name, StringComparer.OrdinalIgnoreCase );

            // An overload qualifies only if every parameter is kind or the name of a property of
            // the node; the longest one wins, so BinaryExpression(kind, left, operatorToken,
            // right) beats BinaryExpression(kind, left, right) and the operator token is
            // reproduced too.
            var factoryMethod = typeof(SyntaxFactory).GetMethods( BindingFlags.Public | BindingFlags.Static )
                                    .Where( m => m.Name == factoryName && m.GetParameters().All( p => p.Name == "kind" || properties.ContainsKey( p.Name! ) ) )
                                    .OrderByDescending( m => m.GetParameters().Length )
                                    .FirstOrDefault()
                                ?? throw new AssertionFailedException( $"There is no factory method for a {node.Kind()}." );

            // Raised before the arguments are built so that factory calls nested inside them are
            // indented one step further.
            this.Indent();

            // The kind parameter receives the node's own kind, which selects the variant when a
            // factory serves several kinds, e.g. SyntaxKind.AddExpression for a binary expression.
            var arguments = factoryMethod.GetParameters()
                .Select(
                    p => p.Name == "kind"
                        ? SyntaxKindMember( node.Kind() )
                        : this.TransformValue( properties[p.Name!].GetValue( node ), p.ParameterType ) )
                .Select( a => (SyntaxNodeOrToken) SyntaxFactory.Argument( a ).WithLeadingTrivia( this.GetIndentation() ) )
                .ToList();

            // The Select above is lazy; ToList forces every argument to be built before the level
            // drops, otherwise nested calls would be built at the outer depth.
            this.Unindent();

            // Separate starts each argument after the first on a new line, and each argument
            // carries its own indentation, giving one argument per line.
            return SyntaxFactory.InvocationExpression( MetaSyntaxFactory.SyntaxFactoryMethod( factoryName ) )
                .WithArgumentList( SyntaxFactory.ArgumentList( SyntaxFactory.SeparatedList<ArgumentSyntax>( this.Separate( arguments ) ) ) );
        }

        /// <summary>
        /// Dispatch is on the runtime value, while list branches take their item type from the
        /// factory parameter type. Struct components are never null: an absent token reaches the
        /// token branch and yields default(SyntaxToken), and an empty list yields a call with an
        /// empty array, so only an absent node hits the null branch and becomes default of the
        /// parameter type.
        /// </summary>
        private ExpressionSyntax TransformValue( object? value, Type type )
            => value switch
            {
                SyntaxToken token => this.Transform( token ),
                SyntaxTokenList tokens => this.Transform( tokens ),
                SyntaxNode node => this.Transform( node ),
                null => Default( type ),
                _ when type.IsGenericType && type.GetGenericTypeDefinition() == typeof(SyntaxList<>)
                    => this.CreateList( "List", type.GetGenericArguments()[0], ( (IEnumerable<SyntaxNode>) value ).Select( n => (SyntaxNodeOrToken) n ) ),
                _ when type.IsGenericType && type.GetGenericTypeDefinition() == typeof(SeparatedSyntaxList<>)
                    => this.CreateList(
                        "SeparatedList",
                        type.GetGenericArguments()[0],
                        (SyntaxNodeOrTokenList) type.GetMethod( nameof(SeparatedSyntaxList<SyntaxNode>.GetWithSeparators) )!.Invoke( value, null )! ),
                _ => throw new AssertionFailedException( $"Unexpected component of type {type}." )
            };

        /// <summary>
        /// A List gets an array of the item type; a SeparatedList gets an array of
        /// SyntaxNodeOrToken because the separators sit among the items, e.g.
        /// SeparatedList&lt;ArgumentSyntax&gt;(new SyntaxNodeOrToken[] { a, comma, b }).
        /// </summary>
        private ExpressionSyntax CreateList( string factoryName, Type itemType, IEnumerable<SyntaxNodeOrToken> items )
        {
            var elementType = factoryName == "List" ? TypeName( itemType ) : TypeName( typeof(SyntaxNodeOrToken) );

            var elements = items.Select( i => i.IsNode ? this.Transform( i.AsNode() ) : this.Transform( i.AsToken() ) ).ToList();

            return SyntaxFactory.InvocationExpression(
                    SyntaxFactory.MemberAccessExpression(
                        SyntaxKind.SimpleMemberAccessExpression,
                        TypeName( typeof(SyntaxFactory) ),
                        SyntaxFactory.GenericName( factoryName ).AddTypeArgumentListArguments( TypeName( itemType ) ) ) )
                .AddArgumentListArguments(
                    SyntaxFactory.Argument(
                        SyntaxFactory.ArrayCreationExpression(
                            SyntaxFactory.Token( SyntaxKind.NewKeyword ).WithTrailingTrivia( SyntaxFactory.Space ),
                            SyntaxFactory.ArrayType( elementType ).AddRankSpecifiers( SyntaxFactory.ArrayRankSpecifier() ),
                            SyntaxFactory.InitializerExpression( SyntaxKind.ArrayInitializerExpression, SyntaxFactory.SeparatedList( elements ) ) ) ) );
        }

        /// <summary>
        /// Three arguments a, b, c come out as a, comma, b, comma, c, each comma followed by a line
        /// break and none after the last.
        /// </summary>
        private IEnumerable<SyntaxNodeOrToken> Separate( List<SyntaxNodeOrToken> arguments )
        {
            for ( var i = 0; i < arguments.Count; i++ )
            {
                if ( i > 0 )
                {
                    yield return SyntaxFactory.Token( SyntaxKind.CommaToken ).WithTrailingTrivia( this.GetLineBreak() );
                }

                yield return arguments[i];
            }
        }

        private static SyntaxKind LiteralKind( SyntaxToken token )
            => token.Kind() switch
            {
                SyntaxKind.NumericLiteralToken => SyntaxKind.NumericLiteralExpression,
                SyntaxKind.StringLiteralToken => SyntaxKind.StringLiteralExpression,
                _ => SyntaxKind.CharacterLiteralExpression
            };

        private static ExpressionSyntax Invoke( string factoryName, params ExpressionSyntax[] arguments )
            => SyntaxFactory.InvocationExpression( MetaSyntaxFactory.SyntaxFactoryMethod( factoryName ) )
                .AddArgumentListArguments( arguments.Select( SyntaxFactory.Argument ).ToArray() );

        private static ExpressionSyntax StringLiteral( string value )
            => SyntaxFactory.LiteralExpression( SyntaxKind.StringLiteralExpression, SyntaxFactory.Literal( value ) );

        private static ExpressionSyntax SyntaxKindMember( SyntaxKind kind )
            => SyntaxFactory.MemberAccessExpression( SyntaxKind.SimpleMemberAccessExpression, TypeName( typeof(SyntaxKind) ), SyntaxFactory.IdentifierName( kind.ToString() ) );

        private static ExpressionSyntax Default( Type type ) => SyntaxFactory.DefaultExpression( TypeName( type ) );

        /// <summary>
        /// Names are fully qualified with global:: so the generated code compiles without using
        /// directives and cannot bind to a local type of the same name.
        /// </summary>
        private static TypeSyntax TypeName( Type type ) => SyntaxFactory.ParseTypeName( "global::" + type.FullName );
    }

    internal static class MetaSyntaxFactory
    {
        /// <summary>The factory method of the given name, as the generated code calls it.</summary>
        public static ExpressionSyntax SyntaxFactoryMethod( string name )
            => SyntaxFactory.MemberAccessExpression(
                SyntaxKind.SimpleMemberAccessExpression,
                SyntaxFactory.ParseTypeName( "global::" + typeof(SyntaxFactory).FullName ),
                SyntaxFactory.IdentifierName( name ) );
    }
}
