/*
 * Finds the nearest enclosing declaration of a syntax node by climbing the Parent chain until it
 * reaches a node of one of the declaration kinds listed, which may be the starting node itself.
 * Only DefaultVisit is overridden, so every Visit call on this visitor ends up here. It returns
 * null when the root is reached without a match.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using PostSharp.Constraints;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Package.Services.Language.CSharp;

/// <summary>
/// Implementation of visitor pattern to find the closest declaring node (e.g. parameter, accessor, method, property, field variable, type, namespace) of a syntax node.
/// </summary>
[Immutable]
internal class CSharpDeclaringNodeVisitor : CSharpSyntaxVisitor<SyntaxNode>
{
    public override SyntaxNode DefaultVisit(SyntaxNode node)
    {
        switch (node.Kind())
        {
            // A variable declarator counts only when its grandparent is a field or event-field
            // declaration. Local variable declarators keep climbing to the enclosing member.
            case SyntaxKind.VariableDeclarator when node.Parent?.Parent is BaseFieldDeclarationSyntax:
            case SyntaxKind.NamespaceDeclaration:
            case SyntaxKind.ClassDeclaration:
            case SyntaxKind.StructDeclaration:
            case SyntaxKind.InterfaceDeclaration:
            case SyntaxKind.EnumDeclaration:
            case SyntaxKind.DelegateDeclaration:
            case SyntaxKind.EnumMemberDeclaration:
            case SyntaxKind.MethodDeclaration:
            case SyntaxKind.OperatorDeclaration:
            case SyntaxKind.ConversionOperatorDeclaration:
            case SyntaxKind.ConstructorDeclaration:
            case SyntaxKind.DestructorDeclaration:
            case SyntaxKind.PropertyDeclaration:
            case SyntaxKind.EventDeclaration:
            case SyntaxKind.IndexerDeclaration:
            case SyntaxKind.GetAccessorDeclaration:
            case SyntaxKind.SetAccessorDeclaration:
            case SyntaxKind.AddAccessorDeclaration:
            case SyntaxKind.RemoveAccessorDeclaration:
            case SyntaxKind.Parameter:
                return node;

            default:
                // For example, an identifier inside a method body climbs through its statements to
                // the MethodDeclaration. Each parent adds one level of recursion.
                if (node.Parent != null)
                    return DefaultVisit(node.Parent);

                return null;
        }
    }
}
