/*
 * Finds the text range of a method, property or indexer name in an editor buffer, given an EnvDTE
 * code element. GetCodeLocation calls the overridable three-argument GetHeader for start and end
 * points, and the two-argument GetHeader reads the text between them and trims trailing whitespace
 * and semicolons. The parser then picks the name token out of that text, using the start line and
 * column. If no token is found, MethodCodeLocator falls back to a range at the header start, while
 * PropertyCodeLocator returns null.
 */
using System;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using EnvDTE;
using EnvDTE80;
using Microsoft.CodeAnalysis;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.LanguageServices;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Package.Utils;
using PostSharp.Patterns;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using Task = System.Threading.Tasks.Task;

namespace PostSharp.VisualStudio.Package.Services.Language
{
    [Aggregatable, Immutable]
    class MethodCodeLocator : ICodeLocator
    {
        [Reference] protected readonly BaseCodeParser Parser;

        /// <summary>
        /// Trimming these from the end turns a header such as "void M();" into "void M()".
        /// </summary>
        private static readonly char[] _trimmableChars = { ' ', '\t', '\r', '\n', ';' };

        public MethodCodeLocator(BaseCodeParser parser)
        {
            this.Parser = parser;
        }

        public virtual TextBufferRange GetCodeLocation(CodeElement codeElement)
        {
            TextPoint startPoint;

            var header = this.GetHeader(codeElement, out startPoint);

            if (header == null)
                return null;

            var nameToken = this.Parser.GetMethodName(header, startPoint.Line, startPoint.LineCharOffset);

            if (nameToken != null)
                return new TextBufferRange(nameToken);
            else
                return startPoint.CreateTextBufferRange(codeElement.Name.Length);
        }

        /// <summary>
        /// Leaves endPoint null when no end can be found, which makes the two-argument GetHeader
        /// return null.
        /// </summary>
        protected virtual void GetHeader(CodeElement codeElement, out TextPoint startPoint, out TextPoint endPoint)
        {
            var s0 = codeElement.GetStartTextPointStepOver(vsCMPart.vsCMPartHeader);
            startPoint = s0;
            endPoint = null;

            var method = codeElement as CodeFunction2;
            // Abstract members marked MustImplement have no body, so the body start is used as the
            // header end only for other elements.
            if (method == null || !method.MustImplement)
                endPoint = codeElement.GetStartTextPointStepOver(vsCMPart.vsCMPartBody);

            // When no body start was found, the element's own end point is tried instead; any
            // exception from that access leaves endPoint null.
            if (endPoint == null)
            {
                try
                {
                    endPoint = method.EndPoint;
                }
                catch
                {
                    // Note: it is not possible to retrieve the end point (ex. abstract methods, auto props, etc).
                    endPoint = null;
                }
            }
        }

        protected string GetHeader(CodeElement codeElement, out TextPoint startPoint)
        {
            TextPoint endPoint;
            this.GetHeader(codeElement, out startPoint, out endPoint);

            // Without both points there is no header text, and both GetCodeLocation overrides then
            // return null.
            if (startPoint == null || endPoint == null)
                return null;
            
            var editPoint = startPoint.CreateEditPoint();
            return editPoint.GetText(endPoint).TrimEnd(_trimmableChars);
        }
    }

    /// <summary>
    /// Locates the name of a property.
    /// </summary>
    [Aggregatable, Immutable]
    class PropertyCodeLocator : MethodCodeLocator
    {
        public PropertyCodeLocator(BaseCodeParser parser) : base(parser)
        {
        }

        /// <summary>
        /// The header is the whole property span from start to end, accessors included, rather than
        /// the text up to a body.
        /// </summary>
        protected override void GetHeader(CodeElement codeElement, out TextPoint startPoint, out TextPoint endPoint)
        {
            startPoint = codeElement.StartPoint;
            endPoint = codeElement.EndPoint;
        }

        /// <summary>
        /// Gets the location of the property or indexer name in the code.
        /// </summary>
        public override TextBufferRange GetCodeLocation(CodeElement codeElement)
        {
            TextPoint startPoint;

            var header = this.GetHeader(codeElement, out startPoint);

            if (header == null)
                return null;

            TextToken nameToken;

            var codeProperty = codeElement as CodeProperty;
            // A getter that takes parameters marks an indexer such as this[int i], so the
            // indexer-name parser is used instead of the property one.
            if (codeProperty != null && codeProperty.Getter != null && codeProperty.Getter.Parameters.GetSafeCount() > 0)
                nameToken = this.Parser.GetIndexerName(header, startPoint.Line, startPoint.LineCharOffset);
            else
                nameToken = this.Parser.GetPropertyName(header, startPoint.Line, startPoint.LineCharOffset);

            // Unlike the method locator, there is no fallback range when the parser finds no name.
            if (nameToken != null)
                return new TextBufferRange(nameToken);
            else
                return null;
        }
    }
}
