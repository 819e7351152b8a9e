/*
 * Finds the text range to navigate to for an event in the Visual Studio code model. Events whose
 * Adder is null are handed to a DefaultCodeLocator set to the navigate part. For other events, the
 * element's full text, including attributes, is read between its start and end points. That text
 * and the start position go to the shared parser, which looks for the name position; if it finds
 * none, a range at the start point is used.
 */
using PostSharp.Aspects;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Package.Utils;
using System.Runtime.InteropServices;

namespace PostSharp.VisualStudio.Package.Services.Language;

[Immutable]
internal class EventCodeLocator : ICodeLocator
{
    /// <summary>
    /// Shared parser from the constructor, marked as a reference so the immutable object does not
    /// own it.
    /// </summary>
    [Reference] private readonly BaseCodeParser _parser;
    /// <summary>
    /// Owned child locator, used only for events whose Adder is null.
    /// </summary>
    [Child] private DefaultCodeLocator _defaultCodeLocator = new DefaultCodeLocator( EnvDTE.vsCMPart.vsCMPartNavigate );

    public virtual TextBufferRange? GetCodeLocation( EnvDTE.CodeElement codeElement )
    {
        // The element is cast to CodeEvent without a check, so passing any other kind of element
        // throws InvalidCastException.
        if (((EnvDTE80.CodeEvent) codeElement).Adder == null)
        {
            return _defaultCodeLocator.GetCodeLocation( codeElement );
        }

        var text = GetText( codeElement, out var startPoint );  

        if (text == null)
        {
            return null;
        }

        // The parser gets the trimmed text along with the start point's line and character offset.
        var position = _parser.GetPropertyName(text, startPoint.Line, startPoint.LineCharOffset);

        if (position != null)
        {
            return new TextBufferRange(position);
        }
        else
        {
            // When the parser finds nothing, the range begins at the start point, which includes
            // attributes. It spans as many characters as the event's name, for example 7 for an
            // event named Changed.
            return startPoint.CreateTextBufferRange( codeElement.Name.Length );
        }
    }

    /// <summary>
    /// Reads the two boundaries independently. A COMException on either one is traced and sets that
    /// point to null, while the other point is still read.
    /// </summary>
    private void GetText( EnvDTE.CodeElement codeElement, out EnvDTE.TextPoint startPoint, out EnvDTE.TextPoint endPoint )
    {
        try
        {
            startPoint = codeElement.GetStartPoint( EnvDTE.vsCMPart.vsCMPartWholeWithAttributes );
        }
        catch (COMException)
        {
            TraceUtility.TraceError(
                "{0}.GetHeader: cannot get the start point of {1} ({2}).",
                this.GetType().Name, codeElement.Name, codeElement.Kind );

            startPoint = null;
        }

        try
        {
            endPoint = codeElement.GetEndPoint( EnvDTE.vsCMPart.vsCMPartWholeWithAttributes );
        }
        catch (COMException)
        {
            TraceUtility.TraceError(
                "{0}.GetHeader: cannot get the end point of {1} ({2}).",
                this.GetType().Name, codeElement.Name, codeElement.Kind );

            endPoint = null;
        }
    }

    private string? GetText( EnvDTE.CodeElement codeElement, out EnvDTE.TextPoint startPoint )
    {
        this.GetText( codeElement, out startPoint, out var endPoint );

        // If either boundary failed, the result is null, which GetCodeLocation returns as no
        // location.
        if (startPoint == null || endPoint == null)
        {
            return null;
        }

        // Only the end is trimmed, so the text still begins exactly at startPoint.
        return
            startPoint.CreateEditPoint().GetText( endPoint )
                .TrimEnd( ' ', '\t', '\r', '\n' );
    }

    public EventCodeLocator( BaseCodeParser parser )
    {
        _parser = parser;
    }
}
