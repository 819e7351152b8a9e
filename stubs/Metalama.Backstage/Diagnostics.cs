// Small working replacement, written from its callers, of the second framework's backstage logging
// (Metalama.Backstage.Diagnostics): loggers by category, each level a writer or null when disabled.
using System;
using System.Diagnostics;

namespace Metalama.Backstage.Diagnostics
{
    public interface ILogWriter
    {
        void Log( string message );
    }

    public interface ILogger
    {
        ILogWriter? Trace { get; }

        ILogWriter? Info { get; }

        ILogWriter? Warning { get; }

        ILogWriter? Error { get; }

        ILogger WithPrefix( string prefix );
    }

    public static class TracingExtensions
    {
        public static ILoggerFactory GetLoggerFactory( this IServiceProvider serviceProvider )
            => (ILoggerFactory?) serviceProvider.GetService( typeof(ILoggerFactory) ) ?? throw new InvalidOperationException( "No logger factory is registered." );
    }

    public interface ILoggerFactory
    {
        ILogger GetLogger( string category );

        void Flush();
    }

    /// <summary>Writes log lines to a <see cref="TextWriterTraceListener"/>-like sink given by the caller.</summary>
    public sealed class LoggerFactory : ILoggerFactory
    {
        private readonly Action<string> _sink;
        private readonly bool _traceEnabled;

        public LoggerFactory( Action<string> sink, bool traceEnabled )
        {
            this._sink = sink;
            this._traceEnabled = traceEnabled;
        }

        public ILogger GetLogger( string category ) => new Logger( this, category, "" );

        public void Flush() => System.Diagnostics.Trace.Flush();

        private sealed class Logger : ILogger
        {
            private readonly LoggerFactory _factory;
            private readonly string _category;
            private readonly string _prefix;

            public Logger( LoggerFactory factory, string category, string prefix )
            {
                this._factory = factory;
                this._category = category;
                this._prefix = prefix;
            }

            public ILogWriter? Trace => this._factory._traceEnabled ? new Writer( this, "TRACE" ) : null;

            public ILogWriter? Info => new Writer( this, "INFO" );

            public ILogWriter? Warning => new Writer( this, "WARNING" );

            public ILogWriter? Error => new Writer( this, "ERROR" );

            public ILogger WithPrefix( string prefix ) => new Logger( this._factory, this._category, this._prefix + prefix + " " );

            private sealed class Writer : ILogWriter
            {
                private readonly Logger _logger;
                private readonly string _level;

                public Writer( Logger logger, string level )
                {
                    this._logger = logger;
                    this._level = level;
                }

                public void Log( string message )
                    => this._logger._factory._sink( $"{DateTime.Now:HH:mm:ss.fff} {this._level} {this._logger._category}: {this._logger._prefix}{message}" );
            }
        }
    }
}
