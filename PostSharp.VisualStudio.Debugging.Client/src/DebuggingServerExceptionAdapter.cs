using System;
using System.Xml;
using Metalama.Backstage.Telemetry;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Debugging.Client;

/// <summary>
/// Extracts data from <see cref="DebuggingServerException"/>.
/// </summary>
[Immutable]
internal sealed class DebuggingServerExceptionAdapter : IExceptionAdapter
{
    /// <summary>
    /// Marks the field as a reference to an outside instance, not as owned state, for the Immutable
    /// check.
    /// </summary>
    [Reference]
    private readonly IExceptionAdapter _defaultAdapter = DefaultExceptionAdapter.Instance;

    /// <summary>
    /// For DebuggingServerException the type name comes from the remote exception, not from the
    /// wrapper type; all other exceptions use the default adapter.
    /// </summary>
    public string? GetTypeFullName( Exception ex )
        => ex is DebuggingServerException debuggingServerException
            ? debuggingServerException.OriginalTypeFullName
            : this._defaultAdapter.GetTypeFullName( ex );

    public string? GetStackTrace( Exception ex )
        => ex is DebuggingServerException debuggingServerException
            ? debuggingServerException.OriginalStackTrace
            : this._defaultAdapter.GetStackTrace( ex );

    public void WriteException( XmlWriter writer, Exception ex )
    {
        if ( ex is DebuggingServerException debuggingServerException )
        {
            // This is a special case. It comes because the server attempted to
            // to report the exception, but its reporting pipeline failed because
            // exception data could not be extracted from a DebuggingServerException.

            writer.WriteRaw( debuggingServerException.SerializedException );
        }
        else
        {
            // This is not expected in this configuration.
            this._defaultAdapter.WriteException( writer, ex );
        }
    }
}
