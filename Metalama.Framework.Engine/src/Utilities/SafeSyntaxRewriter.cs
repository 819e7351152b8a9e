using System;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace Metalama.Framework.Engine.Utilities.Roslyn
{
    /// <summary>
    /// The versions of the compiler API that generated code can target.
    /// </summary>
    internal enum RoslynApiVersion
    {
        V4_0_1,
        V4_4_0,
        V4_8_0
    }

    /// <summary>
    /// A syntax rewriter whose failures tell which node was being visited.
    /// </summary>
    internal abstract class SafeSyntaxRewriter : CSharpSyntaxRewriter
    {
        public override SyntaxNode? Visit( SyntaxNode? node )
        {
            try
            {
                return base.Visit( node );
            }
            catch ( Exception e ) when ( node != null && e is not SyntaxProcessingException )
            {
                throw new SyntaxProcessingException( node, e );
            }
        }
    }

    internal sealed class SyntaxProcessingException : Exception
    {
        public SyntaxProcessingException( SyntaxNode node, Exception innerException )
            : base( $"{innerException.Message} while processing the {node.Kind()} at {node.GetLocation().GetLineSpan()}.", innerException ) { }
    }
}
