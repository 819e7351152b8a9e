/*
 * Builds an identifier for a C# syntax node from the names of the node and its enclosing
 * declarations. Create runs a new IdentificationVisitor, which climbs from the node through each
 * parent to the root. At every declaration-kind node it asks the shared name visitor for a name,
 * and the collected list becomes a SyntaxNodeIdentifier.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.Services.Language;

namespace PostSharp.VisualStudio.Package.Services.Language.CSharp;

[Immutable]
class CSharpSyntaxNodeIdentifierFactory
{
    [Child] readonly CSharpSyntaxNodeNameVisitor _nameVisitor = new();

    public SyntaxNodeIdentifier Create( SyntaxNode node )
    {
        // A fresh visitor per call keeps the name list local to that call.
        var visitor = new IdentificationVisitor( this._nameVisitor );
        visitor.Visit( node );

        // Names run innermost first: for parameter p of method M in class C, the list holds p's
        // name, then M's, then C's.
        return new SyntaxNodeIdentifier( visitor.ParentNames );
    }

    [ThreadAffine]
    class IdentificationVisitor : CSharpSyntaxVisitor
    {
        [Child] public AdvisableCollection<string> ParentNames { get; private set; } = new AdvisableCollection<string>( 8 );

        [Reference] readonly CSharpSyntaxNodeNameVisitor _nameVisitor;

        public IdentificationVisitor( CSharpSyntaxNodeNameVisitor nameVisitor )
        {
            this._nameVisitor = nameVisitor;
        }

        public override void DefaultVisit( SyntaxNode node )
        {
            // The climb stops at the root, whose Parent is null.
            if ( node.Parent != null )
            {
                this.Visit( node.Parent );
            }
        }

        public override void Visit( SyntaxNode? node )
        {
            // Overriding Visit itself bypasses the base per-kind dispatch, so every node goes on
            // to DefaultVisit and then to its parent. The node must not be null.
            if ( node!.Kind() is
                SyntaxKind.ClassDeclaration or
                SyntaxKind.StructDeclaration or
                SyntaxKind.InterfaceDeclaration or
                SyntaxKind.EnumDeclaration or
                SyntaxKind.DelegateDeclaration or
                SyntaxKind.EnumMemberDeclaration or
                SyntaxKind.FieldDeclaration or
                SyntaxKind.EventFieldDeclaration or
                SyntaxKind.PropertyDeclaration or
                SyntaxKind.ConstructorDeclaration or
                SyntaxKind.DestructorDeclaration or
                SyntaxKind.MethodDeclaration or
                SyntaxKind.IndexerDeclaration or
                SyntaxKind.EventDeclaration or
                SyntaxKind.ConversionOperatorDeclaration or
                SyntaxKind.OperatorDeclaration or
                SyntaxKind.GetAccessorDeclaration or
                SyntaxKind.SetAccessorDeclaration or
                SyntaxKind.AddAccessorDeclaration or
                SyntaxKind.RemoveAccessorDeclaration or
                SyntaxKind.Parameter or
                SyntaxKind.NamespaceDeclaration )
            {
                // Nodes of other kinds, such as statements, add no name but are still climbed
                // through.
                this.ParentNames.Add( this._nameVisitor.Visit( node ) );
            }

            this.DefaultVisit( node );
        }
    }
}
