/*
 * Maps a Visual Studio code-model element to a text range that begins at its start point for the
 * part fixed at construction, spans the length of its name, and yields null when the start point
 * cannot be read.
 */
using EnvDTE;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Package.Utils;
using System;

namespace PostSharp.VisualStudio.Package.Services.Language;

[Immutable]
internal class DefaultCodeLocator : ICodeLocator
{
    private readonly vsCMPart _part;

    public DefaultCodeLocator( vsCMPart part )
    {
        this._part = part;
    }

    public TextBufferRange? GetCodeLocation( CodeElement codeElement )
    {
        TextPoint point;

        try
        {
            point = codeElement.GetStartPoint( this._part );
        }
        catch (Exception e)
        {
            // A failed lookup is logged as a warning and reported as null instead of throwing.
            TraceUtility.TraceWarning( "Cannot get location of {0}: {1}", codeElement.FullName, e.Message );
            return null;
        }

        // The range length is the simple name's length, so an element named Foo gives a
        // three-character range from the start point.
        return point.CreateTextBufferRange( codeElement.Name.Length );
    }
}
