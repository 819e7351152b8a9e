/*
 * Builds an identifier for a Visual Basic syntax node by walking from that node up through its
 * ancestors and collecting the names of the declarations that enclose it. Create makes a fresh
 * IdentificationVisitor for each call and hands it the factory's name visitor. The visitor starts
 * at the given node and climbs parent by parent to the root. At each namespace, type, member,
 * accessor, field or parameter node it appends that node's name. The names it gathers, innermost
 * first, become the SyntaxNodeIdentifier.
 */
using Microsoft.CodeAnalysis.VisualBasic;
using PostSharp.VisualStudio.Abstractions.Services.Language;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using Microsoft.CodeAnalysis;

namespace PostSharp.VisualStudio.Package.Services.Language.VisualBasic
{
    [Immutable]
    internal class VisualBasicSyntaxNodeIdentifierFactory
    {
        /// <summary>
        /// Climbs from a starting node to the tree root, appending a name for each declaring node
        /// it meets, so its state holds the result of one walk only.
        /// </summary>
        [ThreadAffine]
        private class IdentificationVisitor : VisualBasicSyntaxVisitor
        {
            /// <summary>
            /// Filled in visiting order, so the first entry names the nearest declaring node and
            /// the last names the outermost one; the capacity of 8 is only an initial size.
            /// </summary>
            [Child]
            public AdvisableCollection<string> ParentNames { get; private set; } =
                new AdvisableCollection<string>(8);

            [Reference] private readonly VisualBasicSyntaxNodeNameVisitor _nameVisitor;

            public IdentificationVisitor(VisualBasicSyntaxNodeNameVisitor nameVisitor)
            {
                this._nameVisitor = nameVisitor;
            }

            /// <summary>
            /// Handles nodes that add no name by moving on to the parent; the walk ends at the
            /// root, where Parent is null.
            /// </summary>
            public override void DefaultVisit(SyntaxNode node)
            {
                if (node.Parent != null)
                {
                    this.Visit(node.Parent);
                }
            }

            /// <summary>
            /// Each declaring kind adds exactly one name, then the walk continues upward; statement
            /// kinds are routed so their enclosing block is not named a second time.
            /// </summary>
            public override void Visit(SyntaxNode node)
            {
                switch (node.Kind())
                {
                    case SyntaxKind.NamespaceBlock:
                    case SyntaxKind.ModuleBlock:
                    case SyntaxKind.StructureBlock:
                    case SyntaxKind.InterfaceBlock:
                    case SyntaxKind.ClassBlock:
                    case SyntaxKind.EnumBlock:
                    case SyntaxKind.EnumMemberDeclaration:
                    case SyntaxKind.SubBlock:
                    case SyntaxKind.FunctionBlock:
                    case SyntaxKind.OperatorBlock:
                    case SyntaxKind.GetAccessorBlock:
                    case SyntaxKind.SetAccessorBlock:
                    case SyntaxKind.AddHandlerAccessorBlock:
                    case SyntaxKind.RemoveHandlerAccessorBlock:
                    case SyntaxKind.PropertyBlock:
                    case SyntaxKind.EventBlock:
                    // These kinds are named as they stand, with no check of the parent's kind.
                    case SyntaxKind.SubNewStatement:
                    case SyntaxKind.DelegateSubStatement:
                    case SyntaxKind.DelegateFunctionStatement:
                    case SyntaxKind.FieldDeclaration:
                    case SyntaxKind.Parameter:
                        this.ParentNames.Add(this._nameVisitor.Visit(node));
                        break;
                    // Each header statement is paired with the block kind that normally wraps it,
                    // so the overload below can skip that wrapper.
                    case SyntaxKind.NamespaceStatement:
                        this.Visit(node, SyntaxKind.NamespaceBlock);
                        return;
                    case SyntaxKind.ClassStatement:
                        this.Visit(node, SyntaxKind.ClassBlock);
                        return;
                    case SyntaxKind.ModuleStatement:
                        this.Visit(node, SyntaxKind.ModuleBlock);
                        return;
                    case SyntaxKind.StructureStatement:
                        this.Visit(node, SyntaxKind.StructureBlock);
                        return;
                    case SyntaxKind.InterfaceStatement:
                        this.Visit(node, SyntaxKind.InterfaceBlock);
                        return;
                    case SyntaxKind.EnumStatement:
                        this.Visit(node, SyntaxKind.EnumBlock);
                        return;
                    case SyntaxKind.SubStatement:
                        this.Visit(node, SyntaxKind.SubBlock);
                        return;
                    case SyntaxKind.FunctionStatement:
                        this.Visit(node, SyntaxKind.FunctionBlock);
                        return;
                    case SyntaxKind.OperatorStatement:
                        this.Visit(node, SyntaxKind.OperatorBlock);
                        return;
                    case SyntaxKind.PropertyStatement:
                        this.Visit(node, SyntaxKind.PropertyBlock);
                        return;
                    case SyntaxKind.EventStatement:
                        this.Visit(node, SyntaxKind.EventBlock);
                        return;
                    case SyntaxKind.AddHandlerAccessorStatement:
                        this.Visit(node, SyntaxKind.AddHandlerAccessorBlock);
                        return;
                    case SyntaxKind.RemoveHandlerAccessorStatement:
                        this.Visit(node, SyntaxKind.RemoveHandlerAccessorBlock);
                        return;
                    case SyntaxKind.SetAccessorStatement:
                        this.Visit(node, SyntaxKind.SetAccessorBlock);
                        return;
                    case SyntaxKind.GetAccessorStatement:
                        this.Visit(node, SyntaxKind.GetAccessorBlock);
                        return;
                }

                // Reached for named block kinds after their name is added, and for every unlisted
                // kind, which adds no name.
                this.DefaultVisit(node);
            }

            /// <summary>
            /// Names the statement, then continues above it. For a SubStatement inside a SubBlock
            /// inside a ClassBlock, the names are the sub's, then the class's, giving two entries
            /// instead of a duplicate sub name.
            /// </summary>
            private void Visit(SyntaxNode node, SyntaxKind ignoreParentKind)
            {
                this.ParentNames.Add(this._nameVisitor.Visit(node));

                if (node.Parent != null)
                {
                    if (!node.Parent.IsKind(ignoreParentKind))
                    {
                        // The parent is a different kind, so the walk continues from that parent
                        // normally.
                        this.DefaultVisit(node);
                    }
                    else
                    {
                        // The parent is the statement's own block, which would name the same
                        // declaration again; the walk resumes at the block's parent instead.
                        this.DefaultVisit(node.Parent);
                    }
                }
            }
        }

        /// <summary>
        /// Shared by every IdentificationVisitor this factory creates, and only used to read names
        /// of nodes.
        /// </summary>
        [Child]
        private readonly VisualBasicSyntaxNodeNameVisitor _nameVisitor = new VisualBasicSyntaxNodeNameVisitor();

        /// <summary>
        /// Returns an identifier whose names run from the node's nearest enclosing declaration
        /// outward; a node with no declaring ancestors yields an empty list.
        /// </summary>
        public SyntaxNodeIdentifier Create(SyntaxNode node)
        {
            // A new visitor per call keeps names from earlier calls out of this result.
            var visitor = new IdentificationVisitor(this._nameVisitor);

            visitor.Visit(node);

            return new SyntaxNodeIdentifier(visitor.ParentNames);
        }
    }
}
