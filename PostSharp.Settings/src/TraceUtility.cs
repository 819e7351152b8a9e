using System.Diagnostics;

namespace PostSharp.Settings
{
    /// <summary>
    /// Receives the trace output of the settings library and of the extension.
    /// </summary>
    public abstract class TraceSink
    {
        public virtual void TraceInformation( string message ) => this.TraceInformation( "{0}", message );

        public abstract void TraceInformation( string format, params object[] args );

        public abstract void TraceWarning( string format, params object[] args );

        public abstract void TraceError( string format, params object[] args );
    }

    /// <summary>
    /// Trace entry point: writes to <see cref="Sink"/> when one is set, else to <see cref="Trace"/>.
    /// Information messages are written only when <see cref="TraceInformationEnabled"/> is set.
    /// </summary>
    public static class TraceUtility
    {
        public static TraceSink? Sink { get; set; }

        public static bool TraceInformationEnabled { get; set; }

        public static void TraceInformation( string format, params object[] args )
        {
            if ( !TraceInformationEnabled )
            {
                return;
            }

            if ( Sink != null )
            {
                Sink.TraceInformation( format, args );
            }
            else
            {
                Trace.TraceInformation( format, args );
            }
        }

        public static void TraceWarning( string format, params object[] args )
        {
            if ( Sink != null )
            {
                Sink.TraceWarning( format, args );
            }
            else
            {
                Trace.TraceWarning( format, args );
            }
        }

        public static void TraceError( string format, params object[] args )
        {
            if ( Sink != null )
            {
                Sink.TraceError( format, args );
            }
            else
            {
                Trace.TraceError( format, args );
            }
        }
    }
}
