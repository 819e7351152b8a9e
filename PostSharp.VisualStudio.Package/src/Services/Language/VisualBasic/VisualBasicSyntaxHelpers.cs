/*
 * Maps Visual Basic declaration nodes to names, locations, declaring nodes and symbols, and finds
 * a named node again in a tree. In Visual Basic a declaration with a body is a block whose first
 * statement holds the name, so the visitors send each block to its opening statement, and both get
 * the same name and location. The finder walks down from the root, matching one name per declaring
 * level, and returns the opening statement of the block it lands on. The keyword check tells
 * whether a name would be read as a keyword.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.Services.Language;

namespace PostSharp.VisualStudio.Package.Services.Language.VisualBasic
{
    /// <summary>
    /// Names a declaration node so that it can be found again in a newer tree. A block and the statement
    /// that opens it get the same name.
    /// </summary>
    [Immutable]
    internal class VisualBasicSyntaxNodeNameVisitor : VisualBasicSyntaxVisitor<string>
    {
        /// <summary>
        /// Class Foo(Of T, U) gives "`2", and a declaration without type parameters gives "".
        /// </summary>
        private static string Arity( TypeParameterListSyntax? list ) => list == null ? "" : "`" + list.Parameters.Count;

        /// <summary>
        /// Types come from the As clauses as written: Sub M(a As Integer, b) gives "(Integer,)",
        /// because a parameter with no As clause adds an empty entry.
        /// </summary>
        private static string Parameters( ParameterListSyntax? list )
            => list == null ? "" : "(" + string.Join( ",", list.Parameters.Select( p => p.AsClause?.Type.ToString() ?? "" ) ) + ")";

        /// <summary>
        /// Other node kinds are named by their kind, for example "CompilationUnit".
        /// </summary>
        public override string DefaultVisit( SyntaxNode node ) => node.Kind().ToString();

        /// <summary>
        /// The block takes its statement's name, so a block and its opening statement match the
        /// same key.
        /// </summary>
        public override string VisitNamespaceBlock( NamespaceBlockSyntax node ) => this.Visit( node.NamespaceStatement );

        public override string VisitNamespaceStatement( NamespaceStatementSyntax node ) => node.Name.ToString();

        public override string VisitModuleBlock( ModuleBlockSyntax node ) => this.Visit( node.BlockStatement );

        public override string VisitClassBlock( ClassBlockSyntax node ) => this.Visit( node.BlockStatement );

        public override string VisitStructureBlock( StructureBlockSyntax node ) => this.Visit( node.BlockStatement );

        public override string VisitInterfaceBlock( InterfaceBlockSyntax node ) => this.Visit( node.BlockStatement );

        /// <summary>
        /// Modules cannot be generic, so no arity is added.
        /// </summary>
        public override string VisitModuleStatement( ModuleStatementSyntax node ) => node.Identifier.Text;

        public override string VisitClassStatement( ClassStatementSyntax node ) => node.Identifier.Text + Arity( node.TypeParameterList );

        public override string VisitStructureStatement( StructureStatementSyntax node ) => node.Identifier.Text + Arity( node.TypeParameterList );

        public override string VisitInterfaceStatement( InterfaceStatementSyntax node ) => node.Identifier.Text + Arity( node.TypeParameterList );

        public override string VisitEnumBlock( EnumBlockSyntax node ) => this.Visit( node.EnumStatement );

        public override string VisitEnumStatement( EnumStatementSyntax node ) => node.Identifier.Text;

        public override string VisitEnumMemberDeclaration( EnumMemberDeclarationSyntax node ) => node.Identifier.Text;

        /// <summary>
        /// A Sub or Function block is named by its statement, such as "M`1(Integer)" for Sub M(Of
        /// T)(x As Integer).
        /// </summary>
        public override string VisitMethodBlock( MethodBlockSyntax node ) => this.Visit( node.SubOrFunctionStatement );

        public override string VisitMethodStatement( MethodStatementSyntax node )
            => node.Identifier.Text + Arity( node.TypeParameterList ) + Parameters( node.ParameterList );

        public override string VisitConstructorBlock( ConstructorBlockSyntax node ) => this.Visit( node.SubNewStatement );

        /// <summary>
        /// Sub New(x As Integer) gives "New(Integer)".
        /// </summary>
        public override string VisitSubNewStatement( SubNewStatementSyntax node ) => "New" + Parameters( node.ParameterList );

        public override string VisitOperatorBlock( OperatorBlockSyntax node ) => this.Visit( node.OperatorStatement );

        /// <summary>
        /// Operator +(a As C, b As C) gives "Operator +(C,C)".
        /// </summary>
        public override string VisitOperatorStatement( OperatorStatementSyntax node ) => "Operator " + node.OperatorToken.Text + Parameters( node.ParameterList );

        public override string VisitPropertyBlock( PropertyBlockSyntax node ) => this.Visit( node.PropertyStatement );

        /// <summary>
        /// Properties can take parameters, so Property Item(i As Integer) gives "Item(Integer)"; a
        /// property without a parameter list gives just its name.
        /// </summary>
        public override string VisitPropertyStatement( PropertyStatementSyntax node ) => node.Identifier.Text + Parameters( node.ParameterList );

        public override string VisitEventBlock( EventBlockSyntax node ) => this.Visit( node.EventStatement );

        public override string VisitEventStatement( EventStatementSyntax node ) => node.Identifier.Text;

        public override string VisitAccessorBlock( AccessorBlockSyntax node ) => this.Visit( node.AccessorStatement );

        /// <summary>
        /// Accessors are named by their keyword, such as "Get", "Set" or "AddHandler".
        /// </summary>
        public override string VisitAccessorStatement( AccessorStatementSyntax node ) => node.DeclarationKeyword.Text;

        public override string VisitDelegateStatement( DelegateStatementSyntax node ) => node.Identifier.Text + Arity( node.TypeParameterList );

        /// <summary>
        /// All names across all declarators are joined: Dim a, b As Integer, c As String gives
        /// "a,b,c".
        /// </summary>
        public override string VisitFieldDeclaration( FieldDeclarationSyntax node )
            => string.Join( ",", node.Declarators.SelectMany( d => d.Names ).Select( n => n.Identifier.Text ) );

        public override string VisitModifiedIdentifier( ModifiedIdentifierSyntax node ) => node.Identifier.Text;

        /// <summary>
        /// A parameter's identifier is a modified identifier, whose own token holds the name.
        /// </summary>
        public override string VisitParameter( ParameterSyntax node ) => node.Identifier.Identifier.Text;
    }

    /// <summary>
    /// Gives the location of the name of a declaration node.
    /// </summary>
    [Immutable]
    internal class VisualBasicIdentifierLocationVisitor : VisualBasicSyntaxVisitor<Location>
    {
        /// <summary>
        /// Nodes without a name token point at their whole span.
        /// </summary>
        public override Location DefaultVisit( SyntaxNode node ) => node.GetLocation();

        /// <summary>
        /// A block points at the name in its opening statement, which is the same location the
        /// statement itself gives.
        /// </summary>
        public override Location VisitNamespaceBlock( NamespaceBlockSyntax node ) => this.Visit( node.NamespaceStatement );

        public override Location VisitNamespaceStatement( NamespaceStatementSyntax node ) => node.Name.GetLocation();

        public override Location VisitModuleBlock( ModuleBlockSyntax node ) => this.Visit( node.BlockStatement );

        public override Location VisitClassBlock( ClassBlockSyntax node ) => this.Visit( node.BlockStatement );

        public override Location VisitStructureBlock( StructureBlockSyntax node ) => this.Visit( node.BlockStatement );

        public override Location VisitInterfaceBlock( InterfaceBlockSyntax node ) => this.Visit( node.BlockStatement );

        public override Location VisitModuleStatement( ModuleStatementSyntax node ) => node.Identifier.GetLocation();

        public override Location VisitClassStatement( ClassStatementSyntax node ) => node.Identifier.GetLocation();

        public override Location VisitStructureStatement( StructureStatementSyntax node ) => node.Identifier.GetLocation();

        public override Location VisitInterfaceStatement( InterfaceStatementSyntax node ) => node.Identifier.GetLocation();

        /// <summary>
        /// Goes straight to the identifier of the Enum statement, the same place VisitEnumStatement
        /// gives.
        /// </summary>
        public override Location VisitEnumBlock( EnumBlockSyntax node ) => node.EnumStatement.Identifier.GetLocation();

        public override Location VisitEnumStatement( EnumStatementSyntax node ) => node.Identifier.GetLocation();

        public override Location VisitEnumMemberDeclaration( EnumMemberDeclarationSyntax node ) => node.Identifier.GetLocation();

        public override Location VisitMethodBlock( MethodBlockSyntax node ) => node.SubOrFunctionStatement.Identifier.GetLocation();

        public override Location VisitMethodStatement( MethodStatementSyntax node ) => node.Identifier.GetLocation();

        /// <summary>
        /// A constructor has no identifier, so it points at the New keyword.
        /// </summary>
        public override Location VisitConstructorBlock( ConstructorBlockSyntax node ) => node.SubNewStatement.NewKeyword.GetLocation();

        public override Location VisitSubNewStatement( SubNewStatementSyntax node ) => node.NewKeyword.GetLocation();

        /// <summary>
        /// An operator block points at its operator token, such as +.
        /// </summary>
        public override Location VisitOperatorBlock( OperatorBlockSyntax node ) => node.OperatorStatement.OperatorToken.GetLocation();

        public override Location VisitOperatorStatement( OperatorStatementSyntax node ) => node.OperatorToken.GetLocation();

        public override Location VisitPropertyBlock( PropertyBlockSyntax node ) => node.PropertyStatement.Identifier.GetLocation();

        public override Location VisitPropertyStatement( PropertyStatementSyntax node ) => node.Identifier.GetLocation();

        public override Location VisitEventBlock( EventBlockSyntax node ) => node.EventStatement.Identifier.GetLocation();

        public override Location VisitEventStatement( EventStatementSyntax node ) => node.Identifier.GetLocation();

        /// <summary>
        /// An accessor block points at its keyword, such as Get.
        /// </summary>
        public override Location VisitAccessorBlock( AccessorBlockSyntax node ) => node.AccessorStatement.DeclarationKeyword.GetLocation();

        public override Location VisitAccessorStatement( AccessorStatementSyntax node ) => node.DeclarationKeyword.GetLocation();

        public override Location VisitDelegateStatement( DelegateStatementSyntax node ) => node.Identifier.GetLocation();

        /// <summary>
        /// A variable in a field declaration points at its own name, so each of several variables
        /// has its own location.
        /// </summary>
        public override Location VisitModifiedIdentifier( ModifiedIdentifierSyntax node ) => node.Identifier.GetLocation();

        public override Location VisitParameter( ParameterSyntax node ) => node.Identifier.Identifier.GetLocation();
    }

    /// <summary>
    /// Gives the nearest node, the node itself or one of its ancestors, that declares something.
    /// </summary>
    [Immutable]
    internal class VisualBasicDeclaringNodeVisitor : VisualBasicSyntaxVisitor<SyntaxNode?>
    {
        /// <summary>
        /// No node kind has its own override, so every node lands here and the switch decides
        /// whether it declares something.
        /// </summary>
        public override SyntaxNode? DefaultVisit( SyntaxNode node )
        {
            switch ( node.Kind() )
            {
                // Blocks, enum members, delegate statements and parameters count as declarations.
                // A modified identifier counts only inside a variable declarator, so a parameter's
                // identifier resolves to the parameter.
                case SyntaxKind.NamespaceBlock:
                case SyntaxKind.ModuleBlock:
                case SyntaxKind.ClassBlock:
                case SyntaxKind.StructureBlock:
                case SyntaxKind.InterfaceBlock:
                case SyntaxKind.EnumBlock:
                case SyntaxKind.EnumMemberDeclaration:
                case SyntaxKind.SubBlock:
                case SyntaxKind.FunctionBlock:
                case SyntaxKind.ConstructorBlock:
                case SyntaxKind.OperatorBlock:
                case SyntaxKind.PropertyBlock:
                case SyntaxKind.EventBlock:
                case SyntaxKind.GetAccessorBlock:
                case SyntaxKind.SetAccessorBlock:
                case SyntaxKind.AddHandlerAccessorBlock:
                case SyntaxKind.RemoveHandlerAccessorBlock:
                case SyntaxKind.DelegateSubStatement:
                case SyntaxKind.DelegateFunctionStatement:
                case SyntaxKind.ModifiedIdentifier when node.Parent is VariableDeclaratorSyntax:
                case SyntaxKind.Parameter:
                    return node;

                // A Property, Event, Sub or Function statement counts only when it stands alone,
                // as for an interface member, a MustOverride method or an auto-implemented
                // property; inside a block, the block is the declaring node instead.
                case SyntaxKind.PropertyStatement when node.Parent is not PropertyBlockSyntax:
                case SyntaxKind.EventStatement when node.Parent is not EventBlockSyntax:
                case SyntaxKind.SubStatement when node.Parent is not MethodBlockSyntax:
                case SyntaxKind.FunctionStatement when node.Parent is not MethodBlockSyntax:
                    return node;

                default:
                    // Anything else defers to its parent, up to the root; null means no declaring
                    // node was found.
                    return node.Parent != null ? this.DefaultVisit( node.Parent ) : null;
            }
        }
    }

    /// <summary>
    /// Gives the symbol that a node declares, or, when asked, that the nearest declaring ancestor declares.
    /// </summary>
    internal static class VisualBasicSyntaxNodeToSymbolConverter
    {
        /// <summary>
        /// Walks from the node up its parents until a symbol is found; without
        /// findSymbolInAncestors only the node itself is asked, and its result, null or not, is
        /// returned.
        /// </summary>
        public static ISymbol? ToSymbol( SyntaxNode node, SemanticModel semanticModel, bool findSymbolInAncestors, CancellationToken cancellationToken )
        {
            for ( var current = node; current != null; current = current.Parent )
            {
                // A field declaration stands for its first declared name, and a method,
                // constructor, operator or accessor block is asked about through its opening
                // statement.
                var symbol = current switch
                {
                    FieldDeclarationSyntax field => semanticModel.GetDeclaredSymbol( field.Declarators.First().Names.First(), cancellationToken ),
                    MethodBlockBaseSyntax block => semanticModel.GetDeclaredSymbol( block.BlockStatement, cancellationToken ),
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

    /// <summary>
    /// Finds again, in a tree, the declaration node that a <see cref="SyntaxNodeIdentifier"/> names.
    /// </summary>
    [ThreadAffine]
    internal class VisualBasicSyntaxNodeFinder
    {
        /// <summary>
        /// One name visitor serves every search made by this finder, which the class marks as
        /// thread-affine.
        /// </summary>
        private readonly VisualBasicSyntaxNodeNameVisitor _nameVisitor = new();

        /// <summary>
        /// A named kind uses up one name of the identifier when it matches, while every other kind
        /// is searched through with the same names. A field declaration matches as a whole, by the
        /// names of all its variables. Property, Event, Sub and Function statements count only when
        /// they are not the opening statement of a block.
        /// </summary>
        private static bool IsNamed( SyntaxNode node )
            => node.Kind() is SyntaxKind.NamespaceBlock or SyntaxKind.ModuleBlock or SyntaxKind.ClassBlock or SyntaxKind.StructureBlock
                or SyntaxKind.InterfaceBlock or SyntaxKind.EnumBlock or SyntaxKind.EnumMemberDeclaration or SyntaxKind.SubBlock
                or SyntaxKind.FunctionBlock or SyntaxKind.ConstructorBlock or SyntaxKind.OperatorBlock or SyntaxKind.PropertyBlock
                or SyntaxKind.EventBlock or SyntaxKind.GetAccessorBlock or SyntaxKind.SetAccessorBlock or SyntaxKind.AddHandlerAccessorBlock
                or SyntaxKind.RemoveHandlerAccessorBlock or SyntaxKind.DelegateSubStatement or SyntaxKind.DelegateFunctionStatement
                or SyntaxKind.FieldDeclaration or SyntaxKind.Parameter
                || ( node.Kind() is SyntaxKind.PropertyStatement or SyntaxKind.EventStatement or SyntaxKind.SubStatement or SyntaxKind.FunctionStatement
                     && node.Parent is not (PropertyBlockSyntax or EventBlockSyntax or MethodBlockSyntax) );

        /// <summary>
        /// The names are consumed from the front, so the first name is matched by the named node
        /// nearest the root.
        /// </summary>
        public SyntaxNode? Visit( SyntaxNode root, SyntaxNodeIdentifier identification ) => this.Find( root, identification.ToStack().ToList() );

        /// <summary>
        /// Searches depth-first over the children in source order. The first path that matches
        /// every name wins, and null means no node matches.
        /// </summary>
        private SyntaxNode? Find( SyntaxNode parent, IReadOnlyList<string> names )
        {
            foreach ( var child in parent.ChildNodes() )
            {
                // Unnamed nodes, such as an Imports statement or a statement inside a body, add no
                // level, so the search goes through them with the same names.
                if ( !IsNamed( child ) )
                {
                    if ( this.Find( child, names ) is { } found )
                    {
                        return found;
                    }
                }
                else if ( this._nameVisitor.Visit( child ) == names[0] )
                {
                    // The last name has matched, so this child is the target.
                    if ( names.Count == 1 )
                    {
                        // A block is found by the statement that opens it, which is where its attributes go.
                        return child switch
                        {
                            NamespaceBlockSyntax b => b.NamespaceStatement,
                            TypeBlockSyntax b => b.BlockStatement,
                            EnumBlockSyntax b => b.EnumStatement,
                            MethodBlockBaseSyntax b => b.BlockStatement,
                            PropertyBlockSyntax b => b.PropertyStatement,
                            EventBlockSyntax b => b.EventStatement,
                            _ => child
                        };
                    }

                    // With names ["N", "C", "M()"], a match of N at the top searches inside N for
                    // ["C", "M()"]. When that fails, the loop goes on to the next sibling, so a
                    // later declaration with the same name can still match.
                    if ( this.Find( child, names.Skip( 1 ).ToList() ) is { } found )
                    {
                        return found;
                    }
                }
            }

            // No child, and nothing under any child, matched.
            return null;
        }
    }

    /// <summary>
    /// Keywords are looked up through Roslyn's SyntaxFacts. "Class" gives a keyword kind and so
    /// true, while a name that is not a keyword gives SyntaxKind.None and false.
    /// </summary>
    internal static class VisualBasicKeywords
    {
        /// <summary>Whether the name is a keyword of Visual Basic, which must be bracketed to be used as a name.</summary>
        public static bool IsKeyword( string name )
            => SyntaxFacts.GetKeywordKind( name ) != SyntaxKind.None;
    }
}
