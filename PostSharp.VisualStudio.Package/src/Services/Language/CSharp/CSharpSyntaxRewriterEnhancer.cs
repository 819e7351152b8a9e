/*
 * Base for enhancements that change one C# document by running a syntax rewriter over its whole
 * compilation unit and then adding missing using directives. The solution-level RewriteAsync finds
 * the document of the specification's code element, loads its syntax root and passes it to
 * Rewrite. Rewrite locates the target node by its stored identifier, lets the subclass's rewriter
 * transform the tree, and appends a using for each required namespace not already present. The
 * result replaces that document's root in a new Solution, and the input solution is left
 * unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions;
using PostSharp.VisualStudio.Abstractions.Services.Language;
using PostSharp.VisualStudio.Abstractions.Services.Language.TransformationSpecs;

namespace PostSharp.VisualStudio.Package.Services.Language.CSharp
{
    [Immutable]
    internal abstract class CSharpSyntaxRewriterEnhancer<T> : RoslynCodeEnhancer<T>
        where T : ICodeEnhancementSpec
    {
        protected CSharpSyntaxRewriterEnhancer( T specification ) : base( specification ) { }

        public CompilationUnitSyntax Rewrite( CompilationUnitSyntax oldRoot, CancellationToken cancellationToken )
        {
            RoslynCodeElement codeElement = (RoslynCodeElement)this.Specification.CodeElement;

            CSharpSyntaxNodeFinder finder = new CSharpSyntaxNodeFinder();
            // The target is found in oldRoot, the same tree the rewriter then visits, so the
            // subclass can compare the nodes it visits against this one.
            SyntaxNode oldNode = finder.Visit( oldRoot, codeElement.SyntaxNodeIdentifier );
            CompilationUnitSyntax newRoot = (CompilationUnitSyntax) this.GetRewriter( oldNode, cancellationToken ).VisitCompilationUnit( oldRoot );

            // Add usings.
            List<UsingDirectiveSyntax> existingUsings = oldRoot.DescendantNodes().OfType<UsingDirectiveSyntax>().ToList();
            foreach ( string requiredNamespace in this.RequiredNamespaces )
            {
                if ( !existingUsings.Any( u => u.Name?.ToString() == requiredNamespace ) )
                {
                    // IdentifierName holds a dotted namespace as a single token. The leading space
                    // separates it from the using keyword, and the trailing CRLF ends the line.
                    var usingDirective = SyntaxFactory.UsingDirective( SyntaxFactory.IdentifierName( requiredNamespace ).WithLeadingTrivia( SyntaxFactory.Space ) )
                        .WithTrailingTrivia( SyntaxFactory.CarriageReturnLineFeed );
                    newRoot = newRoot.AddUsings( usingDirective );
                }
            }

            return newRoot;
        }

        private async ValueTask<CompilationUnitSyntax> RewriteAsync( Document currentDocument, CancellationToken cancellationToken )
        {
            CompilationUnitSyntax oldRoot = (CompilationUnitSyntax) await currentDocument.GetSyntaxRootAsync( cancellationToken );
            return this.Rewrite( oldRoot, cancellationToken );
        }

        public override async ValueTask<Solution> RewriteAsync( Solution currentSolution, CancellationToken cancellationToken )
        {
            RoslynCodeElement codeElement = (RoslynCodeElement)this.Specification.CodeElement;
            Document currentDocument = currentSolution.GetDocument( codeElement.Document.Id );
            CompilationUnitSyntax newRoot = await this.RewriteAsync( currentDocument, cancellationToken );

            return currentSolution.WithDocumentSyntaxRoot( currentDocument.Id, newRoot );
        }

        protected abstract CSharpSyntaxRewriter GetRewriter( [NotNull] SyntaxNode syntaxNode, CancellationToken cancellationToken );
        
        protected abstract IReadOnlyList<string> RequiredNamespaces { get; }
    }
}
