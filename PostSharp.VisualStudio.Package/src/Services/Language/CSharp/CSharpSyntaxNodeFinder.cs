/*
 * Finds a node in a C# syntax tree by following a path of names, one name for each level of nested
 * declarations. The public Visit turns the identifier into a stack and walks the root's children.
 * DefaultVisit either checks a named declaration against the top of the stack or passes through
 * unnamed nodes. Each match pops one name, and the search ends when the stack is empty.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.Services.Language;

namespace PostSharp.VisualStudio.Package.Services.Language.CSharp;
[ThreadAffine]
internal class CSharpSyntaxNodeFinder : CSharpSyntaxVisitor<SyntaxNode>
{
    [Reference]
    private Stack<string> _identification;

    [Child] private CSharpSyntaxNodeNameVisitor _nameVisitor = new CSharpSyntaxNodeNameVisitor();

    public SyntaxNode Visit(
        [Required] SyntaxNode root,
        [Required] SyntaxNodeIdentifier identification)
    {
        // Replaces any stack left from an earlier search, because matches consume names from this
        // shared stack during the recursion.
        _identification = identification.ToStack();

        foreach (var node in root.ChildNodes())
        {
            SyntaxNode? syntaxNode = Visit(node);

            if (syntaxNode != null)
                return syntaxNode;
        }

        return null;
    }

    /// <summary>
    /// On a name match this pops the name. It returns the node if that was the last name, otherwise
    /// it searches the node's children for the remaining path. It returns null when the name
    /// differs or no names remain.
    /// </summary>
    private SyntaxNode? Visit(string name, SyntaxNode node)
    {
        if (_identification.Any() && name == _identification.Peek())
        {
            _identification.Pop();

            if (_identification.Any())
            {
                foreach (var child in node.ChildNodes())
                {
                    SyntaxNode? syntaxNode = Visit(child);

                    if (syntaxNode != null)
                        return syntaxNode;
                }
            }
            else
                return node;
        }

        return null;
    }

    public override SyntaxNode? DefaultVisit(SyntaxNode node)
    {
        switch (node.Kind())
        {
            case SyntaxKind.NamespaceDeclaration:
            case SyntaxKind.ClassDeclaration:
            case SyntaxKind.ConversionOperatorDeclaration:
            case SyntaxKind.ConstructorDeclaration:
            case SyntaxKind.PropertyDeclaration:
            case SyntaxKind.DelegateDeclaration:
            case SyntaxKind.EnumDeclaration:
            case SyntaxKind.EnumMemberDeclaration:
            case SyntaxKind.EventDeclaration:
            case SyntaxKind.EventFieldDeclaration:
            case SyntaxKind.FieldDeclaration:
            case SyntaxKind.IndexerDeclaration:
            case SyntaxKind.InterfaceDeclaration:
            case SyntaxKind.MethodDeclaration:
            case SyntaxKind.OperatorDeclaration:
            case SyntaxKind.DestructorDeclaration:
            case SyntaxKind.StructDeclaration:
            case SyntaxKind.GetAccessorDeclaration:
            case SyntaxKind.SetAccessorDeclaration:
            case SyntaxKind.AddAccessorDeclaration:
            case SyntaxKind.RemoveAccessorDeclaration:
            case SyntaxKind.Parameter:
                // Named declarations are matched through the name visitor, and a declaration whose
                // name does not match is not descended into.
                return Visit(_nameVisitor.Visit(node), node);
            default:
                {
                    // Other node kinds are passed through: their children are searched in order
                    // and the first result found is returned.
                    foreach (var child in node.ChildNodes())
                    {
                        SyntaxNode? syntaxNode = Visit(child);

                        if (syntaxNode != null)
                            return syntaxNode;
                    }
                    return null;
                }
        }
    }
}
