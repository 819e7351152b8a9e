/*
 * Adds a custom attribute to Visual Basic code by passing the solution, the specification's code
 * element and its attribute description to VisualBasicAttributeHelper and returning the rewritten
 * solution.
 */
using PostSharp.VisualStudio.Abstractions.Services.Language;
using PostSharp.VisualStudio.Abstractions.Services.Language.TransformationSpecs;
using System.Threading;
using Microsoft.CodeAnalysis;
using System.Threading.Tasks;
using PostSharp.VisualStudio.Abstractions;

namespace PostSharp.VisualStudio.Package.Services.Language.VisualBasic
{
    [RequireAnyThread]
    internal class VisualBasicAddCustomAttributeEnhancer : RoslynCodeEnhancer<AddCustomAttributeSpec>
    {
        public VisualBasicAddCustomAttributeEnhancer( AddCustomAttributeSpec specification ) : base( specification ) { }

        public override string Title => this.Specification.Caption;

        /// <summary>
        /// The cast through object converts the code element at run time, so an element that is not
        /// a RoslynCodeElement throws InvalidCastException.
        /// </summary>
        public override ValueTask<Solution?> RewriteAsync( Solution solution, CancellationToken cancellationToken )
            => VisualBasicAttributeHelper.AddAttributeAsync(
                solution,
                (RoslynCodeElement) (object) this.Specification.CodeElement,
                this.Specification.AttributeDescription,
                cancellationToken );
    }
}
