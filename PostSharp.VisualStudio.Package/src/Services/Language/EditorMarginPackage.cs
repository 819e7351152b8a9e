/*
 * Finds where code elements sit in the editor's text buffer. The import locator searches the
 * import's own text for its namespace, and the operator locator asks the shared parser for the
 * operator keyword in a method header. A token pair holds a start and end string with a case flag.
 */
using System;

using EnvDTE;
using EnvDTE80;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions;
using PostSharp.VisualStudio.Abstractions.Model.Code;

namespace PostSharp.VisualStudio.Package.Services.Language
{
	[Aggregatable]
	[Immutable]
	internal class ImportCodeLocator : ICodeLocator
	{
		public TextBufferRange GetCodeLocation(CodeElement codeElement)
		{
			var import = (CodeImport)codeElement;
			var startPoint = import.StartPoint;

			// The span is the import's text from its start point to its end point, so an index
			// into it is measured from the start column. For an import starting at column 5 whose
			// text is "using A.B;", IndexOf gives 6, so start is 11 and end is 11 + 3 = 14.
			var text = startPoint.CreateEditPoint().GetText(import.EndPoint);
			int start = startPoint.LineCharOffset + text.IndexOf(import.Namespace);
			int end = startPoint.LineCharOffset + text.IndexOf(import.Namespace) + import.Namespace.Length;
			return new TextBufferRange(startPoint.Line, start, end);
		}
	}
}

namespace PostSharp.VisualStudio.Package.Services.Language
{
    [Aggregatable]
    [Immutable]
    internal class OperatorCodeLocator : MethodCodeLocator
    {
        public OperatorCodeLocator( BaseCodeParser parser ) : base( parser ) { }

        public override TextBufferRange GetCodeLocation(CodeElement codeElement)
        {
            // If there is no header, or the parser finds no operator keyword in it, the result is
            // null.
            var header = this.GetHeader(codeElement, out var startPoint);
            return header == null
                ? null
                : Parser.GetOperatorKeyword(header, startPoint.Line, startPoint.LineCharOffset) is {} token
                    ? new TextBufferRange(token)
                    : null;
        }
    }
}

namespace PostSharp.VisualStudio.Package.Services.Language
{
    [Aggregatable]
    [Immutable]
    internal class TokenPair(string start, string end, bool ignoreCase = false)
    {
        public string TokenStart { get; private set; } = start;

        public string TokenEnd { get; private set; } = end;

        public bool IgnoreCase { get; private set; } = ignoreCase;
    }
}
