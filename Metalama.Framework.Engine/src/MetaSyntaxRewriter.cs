/*
 * Turns Roslyn syntax nodes into C# expressions that call SyntaxFactory to rebuild them, so a
 * syntax tree can be expressed as code that produces it. The interface transformer emits one
 * argument per child of the node, each from a recursive Transform call. It picks the argument list
 * to match the target Roslyn API version. Indentation is raised before the arguments are built and
 * lowered afterwards, so each argument line sits one level deeper than the call. Records go
 * through GetTransformationKind: marked nodes are handed to TransformRecordDeclaration, others to
 * the base rewriter.
 */
using Metalama.Framework.Engine.CompileTime;
using Metalama.Framework.Engine.Utilities.Roslyn;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System.Diagnostics.CodeAnalysis;

namespace Metalama.Framework.Engine.Templating
{
    internal partial class MetaSyntaxRewriter : SafeSyntaxRewriter
    {
        /// <summary>
        /// Returns an expression that invokes SyntaxFactory.InterfaceDeclaration, with one argument
        /// per child of the node in that overload's parameter order. The input node is only read;
        /// the returned expression is what describes it.
        /// </summary>
        [ExcludeFromCodeCoverage]
        protected virtual ExpressionSyntax TransformInterfaceDeclaration(InterfaceDeclarationSyntax node)
        {
            // Raises the indentation level before any argument is built, so every GetIndentation
            // call below yields the deeper level; the matching Unindent follows the switch.
            this.Indent();

            // Assigned in each version branch; the default branch throws instead, so the variable
            // is always set when control reaches the return.
            ExpressionSyntax interfaceDeclaration;

            // The argument sequence must match a SyntaxFactory.InterfaceDeclaration overload
            // available at the target API version, or the generated call will not bind.
            switch ( this.TargetApiVersion )
            {
                // 4.0.1 and 4.4.0 share one shape: attribute lists, modifiers, keyword,
                // identifier, type parameters, base list, constraints, open brace, members, close
                // brace and semicolon. That is eleven arguments separated by ten commas. Each
                // argument carries leading indentation and each comma a trailing line break, so
                // every argument lands on its own indented line.
                case RoslynApiVersion.V4_0_1:
                case RoslynApiVersion.V4_4_0:
                    interfaceDeclaration = SyntaxFactory.InvocationExpression(
                            MetaSyntaxFactory.SyntaxFactoryMethod(nameof(SyntaxFactory.InterfaceDeclaration)))
                        .WithArgumentList(
                            SyntaxFactory.ArgumentList(
                                SyntaxFactory.SeparatedList<ArgumentSyntax>(
                                    new SyntaxNodeOrToken[]
                                    {
                                        SyntaxFactory.Argument(this.Transform(node.AttributeLists)).WithLeadingTrivia(this.GetIndentation()),
                                        SyntaxFactory.Token(SyntaxKind.CommaToken).WithTrailingTrivia(this.GetLineBreak()),
                                        SyntaxFactory.Argument(this.Transform(node.Modifiers)).WithLeadingTrivia(this.GetIndentation()),
                                        SyntaxFactory.Token(SyntaxKind.CommaToken).WithTrailingTrivia(this.GetLineBreak()),
                                        SyntaxFactory.Argument(this.Transform(node.Keyword)).WithLeadingTrivia(this.GetIndentation()),
                                        SyntaxFactory.Token(SyntaxKind.CommaToken).WithTrailingTrivia(this.GetLineBreak()),
                                        SyntaxFactory.Argument(this.Transform(node.Identifier)).WithLeadingTrivia(this.GetIndentation()),
                                        SyntaxFactory.Token(SyntaxKind.CommaToken).WithTrailingTrivia(this.GetLineBreak()),
                                        SyntaxFactory.Argument(this.Transform(node.TypeParameterList))
                                            .WithLeadingTrivia(this.GetIndentation()),
                                        SyntaxFactory.Token(SyntaxKind.CommaToken).WithTrailingTrivia(this.GetLineBreak()),
                                        SyntaxFactory.Argument(this.Transform(node.BaseList)).WithLeadingTrivia(this.GetIndentation()),
                                        SyntaxFactory.Token(SyntaxKind.CommaToken).WithTrailingTrivia(this.GetLineBreak()),
                                        SyntaxFactory.Argument(this.Transform(node.ConstraintClauses))
                                            .WithLeadingTrivia(this.GetIndentation()),
                                        SyntaxFactory.Token(SyntaxKind.CommaToken).WithTrailingTrivia(this.GetLineBreak()),
                                        SyntaxFactory.Argument(this.Transform(node.OpenBraceToken)).WithLeadingTrivia(this.GetIndentation()),
                                        SyntaxFactory.Token(SyntaxKind.CommaToken).WithTrailingTrivia(this.GetLineBreak()),
                                        SyntaxFactory.Argument(this.Transform(node.Members)).WithLeadingTrivia(this.GetIndentation()),
                                        SyntaxFactory.Token(SyntaxKind.CommaToken).WithTrailingTrivia(this.GetLineBreak()),
                                        SyntaxFactory.Argument(this.Transform(node.CloseBraceToken)).WithLeadingTrivia(this.GetIndentation()),
                                        SyntaxFactory.Token(SyntaxKind.CommaToken).WithTrailingTrivia(this.GetLineBreak()),
                                        SyntaxFactory.Argument(this.Transform(node.SemicolonToken)).WithLeadingTrivia(this.GetIndentation()),
                                    })));

                    break;

                // The 4.8.0 shape adds a ParameterList argument between TypeParameterList and
                // BaseList, giving twelve arguments and eleven commas. Every other position is the
                // same as in the earlier branch, so edits to one list usually need mirroring in
                // the other.
                case RoslynApiVersion.V4_8_0:
                    interfaceDeclaration = SyntaxFactory.InvocationExpression(
                            MetaSyntaxFactory.SyntaxFactoryMethod(nameof(SyntaxFactory.InterfaceDeclaration)))
                        .WithArgumentList(
                            SyntaxFactory.ArgumentList(
                                SyntaxFactory.SeparatedList<ArgumentSyntax>(
                                    new SyntaxNodeOrToken[]
                                    {
                                        SyntaxFactory.Argument(this.Transform(node.AttributeLists)).WithLeadingTrivia(this.GetIndentation()),
                                        SyntaxFactory.Token(SyntaxKind.CommaToken).WithTrailingTrivia(this.GetLineBreak()),
                                        SyntaxFactory.Argument(this.Transform(node.Modifiers)).WithLeadingTrivia(this.GetIndentation()),
                                        SyntaxFactory.Token(SyntaxKind.CommaToken).WithTrailingTrivia(this.GetLineBreak()),
                                        SyntaxFactory.Argument(this.Transform(node.Keyword)).WithLeadingTrivia(this.GetIndentation()),
                                        SyntaxFactory.Token(SyntaxKind.CommaToken).WithTrailingTrivia(this.GetLineBreak()),
                                        SyntaxFactory.Argument(this.Transform(node.Identifier)).WithLeadingTrivia(this.GetIndentation()),
                                        SyntaxFactory.Token(SyntaxKind.CommaToken).WithTrailingTrivia(this.GetLineBreak()),
                                        SyntaxFactory.Argument(this.Transform(node.TypeParameterList))
                                            .WithLeadingTrivia(this.GetIndentation()),
                                        SyntaxFactory.Token(SyntaxKind.CommaToken).WithTrailingTrivia(this.GetLineBreak()),
                                        SyntaxFactory.Argument(this.Transform(node.ParameterList)).WithLeadingTrivia(this.GetIndentation()),
                                        SyntaxFactory.Token(SyntaxKind.CommaToken).WithTrailingTrivia(this.GetLineBreak()),
                                        SyntaxFactory.Argument(this.Transform(node.BaseList)).WithLeadingTrivia(this.GetIndentation()),
                                        SyntaxFactory.Token(SyntaxKind.CommaToken).WithTrailingTrivia(this.GetLineBreak()),
                                        SyntaxFactory.Argument(this.Transform(node.ConstraintClauses))
                                            .WithLeadingTrivia(this.GetIndentation()),
                                        SyntaxFactory.Token(SyntaxKind.CommaToken).WithTrailingTrivia(this.GetLineBreak()),
                                        SyntaxFactory.Argument(this.Transform(node.OpenBraceToken)).WithLeadingTrivia(this.GetIndentation()),
                                        SyntaxFactory.Token(SyntaxKind.CommaToken).WithTrailingTrivia(this.GetLineBreak()),
                                        SyntaxFactory.Argument(this.Transform(node.Members)).WithLeadingTrivia(this.GetIndentation()),
                                        SyntaxFactory.Token(SyntaxKind.CommaToken).WithTrailingTrivia(this.GetLineBreak()),
                                        SyntaxFactory.Argument(this.Transform(node.CloseBraceToken)).WithLeadingTrivia(this.GetIndentation()),
                                        SyntaxFactory.Token(SyntaxKind.CommaToken).WithTrailingTrivia(this.GetLineBreak()),
                                        SyntaxFactory.Argument(this.Transform(node.SemicolonToken)).WithLeadingTrivia(this.GetIndentation()),
                                    })));

                    break;

                // Any version value other than the three listed reaches here; throwing stops
                // generation rather than emitting a call whose overload shape is unknown.
                default:
                    throw new AssertionFailedException();
            }

            // Restores the level raised on entry, so siblings transformed after this node are
            // indented at the caller's depth.
            this.Unindent();

            return interfaceDeclaration;
        }

        /// <summary>
        /// Routes record declarations by transformation kind. A node marked Transform becomes the
        /// meta-expression built by TransformRecordDeclaration, which is returned in place of the
        /// node. Any other kind falls through to the base visitor.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public override SyntaxNode VisitRecordDeclaration(RecordDeclarationSyntax node)
        {
            if (this.GetTransformationKind( node ) == TransformationKind.Transform)
            {
                return this.TransformRecordDeclaration(node);
            }

            // Nodes not marked for transformation keep the base rewriter's normal handling of the
            // record and its children.
            return base.VisitRecordDeclaration(node);
        }
    }
}
