/*
 * Turns an add-custom-attribute specification into a change to the solution. The specification's
 * caption is used as the title. Rewriting passes the target code element, cast to its Roslyn form,
 * and the attribute description to CSharpAttributeHelper.AddAttributeAsync, which returns the
 * changed solution.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions;
using PostSharp.VisualStudio.Abstractions.Services.Language;
using PostSharp.VisualStudio.Abstractions.Services.Language.TransformationSpecs;

namespace PostSharp.VisualStudio.Package.Services.Language.CSharp
{
    [Immutable]
    internal class CSharpAddCustomAttributeCodeEnhancer : RoslynCodeEnhancer<AddCustomAttributeSpec>
    {
        public CSharpAddCustomAttributeCodeEnhancer( AddCustomAttributeSpec specification ) : base( specification ) { }

        public override string? Title => this.Specification.Caption;

        /// <summary>
        /// The cast requires the specification's code element to be a RoslynCodeElement; any other
        /// element type throws InvalidCastException.
        /// </summary>
        public override ValueTask<Solution> RewriteAsync( Solution solution, CancellationToken cancellationToken )
            => CSharpAttributeHelper.AddAttributeAsync( solution, (RoslynCodeElement) this.Specification.CodeElement, this.Specification.AttributeDescription, cancellationToken );
    }
}
