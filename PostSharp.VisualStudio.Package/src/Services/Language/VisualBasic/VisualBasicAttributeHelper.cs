/*
 * Adds a Visual Basic attribute to a Roslyn syntax tree and returns the rewritten root, or a
 * solution that holds it. The Solution overload fetches the document's root. The
 * CompilationUnitSyntax overload finds the target node with VisualBasicSyntaxNodeFinder. The core
 * overload renders the attribute as source text, parses it back into an attribute list and
 * attaches the list according to the node's syntax kind. It then adds any missing Imports
 * statements. New nodes carry Formatter.Annotation, so the Solution overload formats only those
 * nodes before it stores the new root.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Formatting;
using Microsoft.CodeAnalysis.VisualBasic;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;
using PostSharp.VisualStudio.Abstractions.Services.Language;
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Package.Services.Language.VisualBasic
{
    internal static class VisualBasicAttributeHelper
    {
        /// <summary>
        /// Roslyn trees are immutable, so oldRoot is never modified. A null oldNode returns oldRoot
        /// as it is, and so does an unhandled kind; neither case adds Imports.
        /// </summary>
        public static async ValueTask<SyntaxNode> AddAttributeAsync(
            SyntaxNode oldRoot,
            SyntaxNode oldNode,
            AttributeDescription attribute,
            CancellationToken cancellationToken = default )
        {
            if ( oldNode == null )
            {
                return oldRoot;
            }

            // Built once, before the kind switch. The annotation is what lets Formatter.Format in
            // the Solution overload reformat only this list.
            var newAttributeList = CreateAttributeSyntax( attribute )
                .WithAdditionalAnnotations( Formatter.Annotation );

            SyntaxNode newRoot;
            if ( oldNode.IsKind( SyntaxKind.CompilationUnit ) )
            {
                // This cannot be handled w/o rewriting the entire converting string containing the whole source file.
                var oldRootText = oldRoot.ToFullString();
                // Appends a CRLF and an "<Assembly: ...>" line to the full file text, then
                // reparses it, so the result belongs to a fresh tree. newAttributeList is not used
                // on this path, and the reparsed attribute has no Formatter.Annotation, so later
                // formatting leaves it as written.
                newRoot = (await VisualBasicSyntaxTree.ParseText( oldRootText + "\r\n" + CreateAttributeSourceCode(attribute, forAssembly: true) ).GetRootAsync(cancellationToken) )!;
            }
            else
            {
                // Trivia is stripped first so the attribute list becomes the first token.
                // Otherwise indentation and comments would stay on the old first keyword and end
                // up between the attribute and that keyword. The trivia is put back further down.
                var newNode = oldNode.WithoutLeadingTrivia();
                switch ( oldNode.Kind() )
                {
                    // Sub and Function declarations share MethodStatementSyntax.
                    case SyntaxKind.FunctionStatement:
                    case SyntaxKind.SubStatement:
                        newNode = ((MethodStatementSyntax) newNode).AddAttributeLists( newAttributeList );
                        break;

                    case SyntaxKind.SubNewStatement:
                        newNode = ((SubNewStatementSyntax) newNode).AddAttributeLists( newAttributeList );
                        break;

                    case SyntaxKind.InterfaceStatement:
                        newNode = ((InterfaceStatementSyntax) newNode).AddAttributeLists( newAttributeList );
                        break;

                    case SyntaxKind.DelegateFunctionStatement:
                    case SyntaxKind.DelegateSubStatement:
                        newNode = ((DelegateStatementSyntax) newNode).AddAttributeLists( newAttributeList );
                        break;

                    case SyntaxKind.EnumStatement:
                        newNode = ((EnumStatementSyntax) newNode).AddAttributeLists( newAttributeList );
                        break;

                    case SyntaxKind.ClassStatement:
                        newNode = ((ClassStatementSyntax) newNode).AddAttributeLists( newAttributeList );
                        break;

                    case SyntaxKind.ModuleStatement:
                        newNode = ((ModuleStatementSyntax) newNode).AddAttributeLists( newAttributeList );
                        break;

                    case SyntaxKind.StructureStatement:
                        newNode = ((StructureStatementSyntax) newNode).AddAttributeLists( newAttributeList );
                        break;

                    case SyntaxKind.Parameter:
                        newNode = ((ParameterSyntax) newNode).AddAttributeLists( newAttributeList );
                        break;

                    case SyntaxKind.PropertyStatement:
                        newNode = ((PropertyStatementSyntax) newNode).AddAttributeLists( newAttributeList );
                        break;

                    case SyntaxKind.EventStatement:
                        newNode = ((EventStatementSyntax) newNode).AddAttributeLists( newAttributeList );
                        break;

                    // All four accessor kinds share AccessorStatementSyntax.
                    case SyntaxKind.GetAccessorStatement:
                    case SyntaxKind.SetAccessorStatement:
                    case SyntaxKind.AddHandlerAccessorStatement:
                    case SyntaxKind.RemoveHandlerAccessorStatement:
                        newNode = ((AccessorStatementSyntax) newNode).AddAttributeLists( newAttributeList );
                        break;

                    case SyntaxKind.OperatorStatement:
                        newNode = ((OperatorStatementSyntax) newNode).AddAttributeLists( newAttributeList );
                        break;

                    case SyntaxKind.FieldDeclaration:
                        newNode = ((FieldDeclarationSyntax) newNode).AddAttributeLists( newAttributeList );
                        break;

                    // Any other kind, such as a block or namespace node, gives the tree back
                    // unchanged.
                    default:
                        return oldRoot;
                }

                // Puts the original indentation and comments before the new attribute list, which
                // is now the first token.
                newNode = newNode.WithLeadingTrivia( oldNode.GetLeadingTrivia() );

                // ReplaceNode finds oldNode by identity, so oldNode must come from oldRoot's own
                // tree, which the finder overload ensures.
                newRoot = oldRoot.ReplaceNode( oldNode, newNode );
            }

            foreach ( var ns in attribute.Imports )
            {
                // Reads the current root on each pass. After an AddImports, newRoot is itself the
                // root of its tree, so the next namespace sees imports added earlier. A
                // non-CompilationUnitSyntax root skips that namespace.
                if ( await newRoot.SyntaxTree.GetRootAsync( cancellationToken ) is not CompilationUnitSyntax compilationUnitSyntax )
                {
                    continue;
                }

                // If the namespace clause does not exist already.
                var anyMatch = compilationUnitSyntax.Imports.SelectMany( imports => imports.ImportsClauses )
                    .Select( clause => clause.ToString() )
                    .Any( clause => clause == ns );

                // The match is exact text on each clause. "System.Text" matches an existing
                // "Imports System.Text", but not an aliased clause such as "T = System.Text". A
                // duplicate in attribute.Imports is skipped because the later pass sees the import
                // the earlier pass added.
                if ( !anyMatch )
                {
                    // AddImports appends after the existing Imports statements. The trailing CRLF
                    // keeps the new statement on its own line.
                    newRoot = compilationUnitSyntax.AddImports(
                        SyntaxFactory.ImportsStatement(
                            SyntaxFactory.SeparatedList(new ImportsClauseSyntax[]
                            {
                                SyntaxFactory.SimpleImportsClause(
                                    SyntaxFactory.ParseName( ns ) )
                            }
                        ))
                        .WithTrailingTrivia(SyntaxFactory.CarriageReturnLineFeed)
                        .WithAdditionalAnnotations(Formatter.Annotation));
                }
            }

            return newRoot;
        }

        public static ValueTask<SyntaxNode> AddAttributeAsync(
            CompilationUnitSyntax oldRoot,
            RoslynCodeElement codeElement,
            AttributeDescription attribute,
            CancellationToken cancellationToken = default )
        {
            var finder = new VisualBasicSyntaxNodeFinder();
            // If the finder returns null, the core overload's null check returns oldRoot
            // unchanged.
            return AddAttributeAsync(
                oldRoot,
                finder.Visit( oldRoot, codeElement.SyntaxNodeIdentifier )!,
                attribute,
                cancellationToken );
        }


        public static async ValueTask<Solution> AddAttributeAsync(
            Solution currentSolution,
            RoslynCodeElement codeElement,
            AttributeDescription attribute,
            CancellationToken cancellationToken = default )
        {
            var currentDocument = currentSolution.GetDocument( codeElement.Document.Id );

            // The cast assumes a Visual Basic document, whose root is a CompilationUnitSyntax.
            var changedRoot = await AddAttributeAsync( (CompilationUnitSyntax) (await currentDocument.GetSyntaxRootAsync( cancellationToken ))!,
                codeElement,
                attribute,
                cancellationToken );
            // Formats only the annotated nodes, meaning the new attribute list and any new Imports
            // statements, using the workspace's options.
            changedRoot = Formatter.Format( changedRoot, Formatter.Annotation, currentSolution.Workspace);
            currentSolution = currentSolution
                .WithDocumentSyntaxRoot( currentDocument.Id, changedRoot );
            return currentSolution;
        }

        /// <summary>
        /// Example: Name "Obsolete", Arguments ["\"x\""] and a property Error with value "True"
        /// give &lt;Obsolete("x", Error:=True)&gt;. With forAssembly the output is &lt;Assembly:
        /// Obsolete(...)&gt;.
        /// </summary>
        private static string CreateAttributeSourceCode(AttributeDescription attribute, bool forAssembly)
        {
            var builder = new StringBuilder();

            var isKeyword = VisualBasicKeywords.IsKeyword( attribute.Name );
            builder.Append( '<' );
            if (forAssembly)
            {
                builder.Append("Assembly: ");
            }

            // A name that is a VB keyword, such as "Class", is escaped as <[Class]>.
            if (isKeyword)
            {
                builder.Append('[');
            }

            builder.Append( attribute.Name );

            // The brackets escape the name only, so they close before the argument list.
            if (isKeyword)
            {
                builder.Append(']');
            }

            // Null Arguments or Properties count as empty. Positional arguments come first, then
            // named ones in Name:=Value form, as VB requires. Values are inserted verbatim, so
            // they must already be VB source text.
            var properties = attribute.Properties ?? Enumerable.Empty<AttributePropertyDescription>();
            var arguments = (attribute.Arguments ?? Enumerable.Empty<string>()).Concat(properties.Select( property => property.Name + ":=" + property.Value ) ).ToArray();

            // With no arguments the parentheses are omitted, as in <Serializable>.
            if ( arguments.Any() )
            {
                builder.Append( '(' );
                builder.Append( string.Join( @", ", arguments ) );
                builder.Append( ')' );
            }

            builder.Append( '>' );
            return builder.ToString();
        }

        private static AttributeListSyntax CreateAttributeSyntax( AttributeDescription attribute )
        {
            // An attribute with no declaration after it parses as an IncompleteMemberSyntax, which
            // is the compilation unit's first child node.
            var syntax = VisualBasicSyntaxTree.ParseText( CreateAttributeSourceCode(attribute, false) ).GetRoot()
                .ChildNodes().First();
            // If the text parses as any other node kind, the cast throws InvalidCastException.
            var attributeSyntax = ((IncompleteMemberSyntax)syntax).AttributeLists.First().Attributes.First();
            // Wraps the single attribute in a new list with fresh angle-bracket tokens.
            return SyntaxFactory.AttributeList( SyntaxFactory.SeparatedList( new[] { attributeSyntax } ) );
        }
    }
}
