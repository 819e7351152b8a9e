/*
 * Adds an attribute to a declaration in a C# document and returns the changed solution. The
 * attribute is written as text, parsed, and attached to the node according to its kind, with the
 * node's leading trivia kept in front of it. Any namespaces the attribute needs are then added as
 * usings. Only the new nodes carry the formatter annotation, so formatting touches them and leaves
 * the rest of the document as it was.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Formatting;
using PostSharp.VisualStudio.Abstractions.Services.Language;

namespace PostSharp.VisualStudio.Package.Services.Language.CSharp
{
    /// <summary>
    /// Adds a custom attribute to a C# declaration, or to the assembly when the declaration is the
    /// compilation unit, with the usings that the attribute needs.
    /// </summary>
    internal static class CSharpAttributeHelper
    {
        private static AttributeListSyntax CreateAttributeList( AttributeDescription attribute, bool forAssembly )
        {
            // Positional arguments come first, then named ones as "Name = Value"; with Arguments
            // ["1"] and one property X with value 2 this gives ["1", "X = 2"].
            var arguments = attribute.Arguments.Concat( attribute.Properties.Select( p => p.Name + " = " + p.Value ) ).ToArray();
            // Continuing the example with name Foo, this gives "[Foo(1, X = 2)]", or "[assembly:
            // Foo(1, X = 2)]" for the assembly; with no arguments the parentheses are left out, as
            // in "[Foo]".
            var text = $"[{( forAssembly ? "assembly: " : "" )}{attribute.Name}{( arguments.Any() ? "(" + string.Join( ", ", arguments ) + ")" : "" )}]";
            // A bare attribute list does not parse as a member, so a dummy class is appended for
            // the parser to attach it to; an assembly attribute parses on its own.
            var unit = SyntaxFactory.ParseCompilationUnit( forAssembly ? text : text + " class C {}" );

            // The parsed text holds a single list, and it is taken from wherever the parser put
            // it.
            return forAssembly ? unit.AttributeLists[0] : unit.Members[0].AttributeLists[0];
        }

        /// <summary>Gives the node with the attribute added, or the node unchanged when it cannot carry attributes.</summary>
        public static SyntaxNode AddAttribute( SyntaxNode node, AttributeDescription attribute )
        {
            var forAssembly = node is CompilationUnitSyntax;
            // The annotation lets the formatter in AddAttributeAsync find and format just this
            // list.
            var attributeList = CreateAttributeList( attribute, forAssembly ).WithAdditionalAnnotations( Formatter.Annotation );

            // The declaration's leading trivia, such as comments and indentation, is moved in
            // front of the new list, so the attribute does not land between a comment and its
            // member. A parameter's list gets a trailing space so it reads "[A] int x". Any other
            // node kind comes back unchanged.
            return node switch
            {
                CompilationUnitSyntax unit => unit.AddAttributeLists( attributeList.WithTrailingTrivia( SyntaxFactory.CarriageReturnLineFeed ) ),
                MemberDeclarationSyntax member => member.WithoutLeadingTrivia()
                    .AddAttributeLists( attributeList )
                    .WithLeadingTrivia( member.GetLeadingTrivia() ),
                AccessorDeclarationSyntax accessor => accessor.WithoutLeadingTrivia()
                    .AddAttributeLists( attributeList )
                    .WithLeadingTrivia( accessor.GetLeadingTrivia() ),
                ParameterSyntax parameter => parameter.AddAttributeLists( attributeList.WithTrailingTrivia( SyntaxFactory.Space ) ),
                _ => node
            };
        }

        public static async ValueTask<Solution> AddAttributeAsync( Solution solution, RoslynCodeElement codeElement, AttributeDescription attribute, CancellationToken cancellationToken )
        {
            // The document is assumed to be part of the given solution.
            var document = solution.GetDocument( codeElement.Document.Id )!;
            var oldRoot = (CompilationUnitSyntax) ( await document.GetSyntaxRootAsync( cancellationToken ) )!;
            // When the finder gives null, the root is used, so the attribute becomes an assembly
            // attribute.
            var oldNode = new CSharpSyntaxNodeFinder().Visit( oldRoot, codeElement.SyntaxNodeIdentifier ) ?? oldRoot;

            // The root cannot be replaced through ReplaceNode on itself, so it is changed
            // directly; the cast holds because a compilation unit comes back as one.
            var newRoot = ReferenceEquals( oldNode, oldRoot )
                ? (CompilationUnitSyntax) AddAttribute( oldRoot, attribute )
                : oldRoot.ReplaceNode( oldNode, AddAttribute( oldNode, attribute ) );

            foreach ( var ns in attribute.Imports )
            {
                // A using is added only when none with the same name text exists, so "System" is
                // skipped when "using System;" is already there.
                if ( !newRoot.Usings.Any( u => u.Name?.ToString() == ns ) )
                {
                    newRoot = newRoot.AddUsings(
                        SyntaxFactory.UsingDirective( SyntaxFactory.ParseName( ns ).WithLeadingTrivia( SyntaxFactory.Space ) )
                            .WithTrailingTrivia( SyntaxFactory.CarriageReturnLineFeed )
                            .WithAdditionalAnnotations( Formatter.Annotation ) );
                }
            }

            // Only annotated nodes, meaning the attribute list and the new usings, are
            // reformatted.
            var formattedRoot = Formatter.Format( newRoot, Formatter.Annotation, solution.Workspace, cancellationToken: cancellationToken );

            return solution.WithDocumentSyntaxRoot( document.Id, formattedRoot );
        }
    }

    /// <summary>
    /// A read-only list over an array.
    /// </summary>
    internal sealed class ReadOnlyList<T> : ReadOnlyCollection<T>
    {
        /// <summary>
        /// ReadOnlyCollection wraps the array without copying it, so later changes to the array
        /// show through.
        /// </summary>
        public ReadOnlyList( T[] items ) : base( items ) { }
    }
}
