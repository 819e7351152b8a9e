/*
 * Builds a one-line range from the point's column, e.g. offset 5, length 3 gives 5 to 8.
 */
using PostSharp.VisualStudio.Abstractions.Model.Code;

namespace PostSharp.VisualStudio.Package.Utils
{
    static class TextPointExtensions
    {
        public static TextBufferRange CreateTextBufferRange( this EnvDTE.TextPoint point, int length )
        {
            return new TextBufferRange(point.Line, point.LineCharOffset, point.LineCharOffset + length);
        }
    }
}
