// Small working replacement of the second framework's backstage telemetry (Metalama.Backstage.Telemetry),
// written from its callers. Nothing is sent anywhere: what would be reported is kept in the process and
// written to the log, and only when the user's reporting action is Report.
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Metalama.Backstage.Configuration;
using Metalama.Backstage.Diagnostics;
using Metalama.Backstage.Telemetry.Metrics;

namespace Metalama.Backstage.Telemetry
{
    public enum ReportingAction
    {
        Prompt,
        Report,
        Disable
    }

    public record TelemetryConfiguration : ConfigurationFile
    {
        public ReportingAction UsageReportingAction { get; init; } = ReportingAction.Prompt;

        public ReportingAction ExceptionReportingAction { get; init; } = ReportingAction.Prompt;

        public ReportingAction PerformanceProblemReportingAction { get; init; } = ReportingAction.Prompt;

        public Guid DeviceId { get; init; } = Guid.NewGuid();
    }

    public interface ITelemetryConfigurationService
    {
        Guid DeviceId { get; }

        void ResetDeviceId();
    }

    internal sealed class TelemetryConfigurationService : ITelemetryConfigurationService
    {
        private readonly IConfigurationManager _configurationManager;

        public TelemetryConfigurationService( IConfigurationManager configurationManager ) => this._configurationManager = configurationManager;

        /// <summary>
        /// In this stub the record lives only in memory, and Get builds a new record with a fresh
        /// Guid each time none is stored, so the device id can differ from one read to the next
        /// until an update stores it; the public service keeps one id for the device.
        /// </summary>
        public Guid DeviceId => this._configurationManager.Get<TelemetryConfiguration>().DeviceId;

        public void ResetDeviceId() => this._configurationManager.Update<TelemetryConfiguration>( c => c with { DeviceId = Guid.NewGuid() } );
    }

    /// <summary>A usage session: the metrics collected between its start and its disposal.</summary>
    public interface IUsageSession : IDisposable
    {
        string Kind { get; }

        MetricCollection Metrics { get; }
    }

    public interface IUsageReporter
    {
        IUsageSession? StartSession( string kind );
    }

    public enum ExceptionReportingKind
    {
        Exception,
        PerformanceProblem
    }

    /// <summary>Extracts what a report says of an exception.</summary>
    public interface IExceptionAdapter
    {
        string? GetTypeFullName( Exception exception );

        string? GetStackTrace( Exception exception );

        void WriteException( XmlWriter writer, Exception exception );
    }

    /// <summary>Reads an exception as it is: its type, stack trace and message.</summary>
    public sealed class DefaultExceptionAdapter : IExceptionAdapter
    {
        public static DefaultExceptionAdapter Instance { get; } = new();

        private DefaultExceptionAdapter() { }

        public string? GetTypeFullName( Exception exception ) => exception.GetType().FullName;

        public string? GetStackTrace( Exception exception ) => exception.StackTrace;

        public void WriteException( XmlWriter writer, Exception exception )
        {
            writer.WriteStartElement( "Exception" );
            writer.WriteAttributeString( "Type", this.GetTypeFullName( exception ) );
            writer.WriteElementString( "Message", exception.Message );
            writer.WriteElementString( "StackTrace", this.GetStackTrace( exception ) );
            writer.WriteEndElement();
        }
    }

    public interface IExceptionReporter
    {
        void ReportException( Exception exception, ExceptionReportingKind kind = ExceptionReportingKind.Exception, string? localReportPath = null, IExceptionAdapter? adapter = null );
    }

    internal sealed class UsageReporter : IUsageReporter
    {
        private readonly IConfigurationManager _configurationManager;
        private readonly ILogger _logger;

        public UsageReporter( IConfigurationManager configurationManager, ILoggerFactory loggerFactory )
        {
            this._configurationManager = configurationManager;
            this._logger = loggerFactory.GetLogger( "Usage" );
        }

        public IUsageSession? StartSession( string kind )
            => this._configurationManager.Get<TelemetryConfiguration>().UsageReportingAction == ReportingAction.Report ? new Session( kind, this._logger ) : null;

        private sealed class Session : IUsageSession
        {
            private readonly ILogger _logger;

            public Session( string kind, ILogger logger )
            {
                this.Kind = kind;
                this._logger = logger;
            }

            public string Kind { get; }

            public MetricCollection Metrics { get; } = new();

            public void Dispose() => this._logger.Info?.Log( $"Usage session '{this.Kind}' ended: {this.Metrics}" );
        }
    }

    internal sealed class ExceptionReporter : IExceptionReporter
    {
        private readonly IConfigurationManager _configurationManager;
        private readonly ILogger _logger;

        public ExceptionReporter( IConfigurationManager configurationManager, ILoggerFactory loggerFactory )
        {
            this._configurationManager = configurationManager;
            this._logger = loggerFactory.GetLogger( "ExceptionReporter" );
        }

        public void ReportException( Exception exception, ExceptionReportingKind kind = ExceptionReportingKind.Exception, string? localReportPath = null, IExceptionAdapter? adapter = null )
        {
            if ( this._configurationManager.Get<TelemetryConfiguration>().ExceptionReportingAction == ReportingAction.Report )
            {
                var report = new StringBuilder();

                using ( var writer = XmlWriter.Create( report, new XmlWriterSettings { OmitXmlDeclaration = true, ConformanceLevel = ConformanceLevel.Fragment } ) )
                {
                    ( adapter ?? DefaultExceptionAdapter.Instance ).WriteException( writer, exception );
                }

                this._logger.Error?.Log( $"{kind} kept for reporting: {report}" );
            }
        }
    }
}

namespace Metalama.Backstage.Telemetry.Metrics
{
    public abstract class Metric
    {
        protected Metric( string name ) => this.Name = name;

        public string Name { get; }

        public abstract override string ToString();
    }

    public sealed class SetMetric : Metric
    {
        public SetMetric( string name ) : base( name ) { }

        public HashSet<string> Set { get; } = new();

        public override string ToString() => $"{this.Name}=[{string.Join( ",", this.Set )}]";
    }

    public sealed class Int32Metric : Metric
    {
        private int _value;

        public Int32Metric( string name ) : base( name ) { }

        public int Value => this._value;

        public void Increment() => System.Threading.Interlocked.Increment( ref this._value );

        public override string ToString() => $"{this.Name}={this._value}";
    }

    public sealed class StringMetric : Metric
    {
        public StringMetric( string name, string? value ) : base( name ) => this.Value = value;

        public string? Value { get; }

        public override string ToString() => $"{this.Name}={this.Value}";
    }

    public sealed class MetricCollection : List<Metric>
    {
        public override string ToString() => string.Join( "; ", this );
    }
}
