/*
 * Finds where a property accessor's keyword sits in the editor text.
 */
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Abstractions.Model;
using PostSharp.VisualStudio.Abstractions.Model.Code;

namespace PostSharp.VisualStudio.Package.Services.Language
{
    [Immutable]
    internal class AccessorCodeLocator : PropertyCodeLocator
    {
        public AccessorCodeLocator( BaseCodeParser parser ) : base( parser ) { }

        public override TextBufferRange GetCodeLocation( EnvDTE.CodeElement codeElement )
        {
            // The header text and its starting text point come from the inherited locator; a null
            // header means no location can be given.
            string code = this.GetHeader( codeElement, out EnvDTE.TextPoint textPoint );
            if (code == null)
                return null;

            // The parser scans the header from the text point's line and column for the last
            // keyword, which is taken to be the accessor keyword.
            TextToken actionTextToken = Parser.GetLastKeyword(code, textPoint.Line, textPoint.LineCharOffset);
            // A missing keyword is traced as a warning and yields null rather than an exception.
            if (actionTextToken == null)
            {
                TraceUtility.TraceWarning("Warning: cannot find the accessor keyword on {0}.", codeElement.Name);
                return null;
            }
            else
                return new TextBufferRange(actionTextToken);
        }
    }
}
