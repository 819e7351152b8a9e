// Small working replacement of the second framework's design-time RPC (Metalama.Framework.DesignTime.Rpc),
// written from its callers. Endpoints meet by pipe name in a registry of this process: a client endpoint
// connects to the server endpoint of the same name, and the server's event hub delivers each event to
// every connected client. The transport between the IDE process and the CodeLens process belongs to the
// host and is not rebuilt.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Metalama.Backstage.Diagnostics;

namespace Metalama.Framework.DesignTime.Rpc
{
    /// <summary>Base of the interfaces that the design-time RPC endpoints expose.</summary>
    public interface IRpcApi
    {
    }

    /// <summary>Handles the exceptions thrown while serving or receiving a call or an event.</summary>
    public interface IRpcExceptionHandler
    {
        void OnException( Exception e, ILogger logger );
    }

    /// <summary>Base of the data that an event hub sends.</summary>
    [Serializable]
    public abstract class RpcEventData
    {
    }

    /// <summary>A service that a server endpoint exposes.</summary>
    public abstract class RpcService
    {
    }

    /// <summary>An endpoint that listens on a pipe name and serves its services to the clients that connect.</summary>
    public abstract class ServerEndpoint : IDisposable
    {
        private static readonly ConcurrentDictionary<string, ServerEndpoint> _started = new();
        private IReadOnlyList<RpcService> _services = Array.Empty<RpcService>();

        protected ServerEndpoint( IServiceProvider serviceProvider, string pipeName )
        {
            this.ServiceProvider = serviceProvider;
            this.PipeName = pipeName;
        }

        public IServiceProvider ServiceProvider { get; }

        public string PipeName { get; }

        public bool IsStarted { get; private set; }

        public IReadOnlyList<RpcService> Services => this._services;

        protected abstract IEnumerable<RpcService> CreateServices();

        public void Start()
        {
            if ( !_started.TryAdd( this.PipeName, this ) )
            {
                throw new InvalidOperationException( $"An endpoint already listens on '{this.PipeName}'." );
            }

            this._services = this.CreateServices().ToList();
            this.IsStarted = true;
        }

        internal static ServerEndpoint? Find( string pipeName ) => _started.TryGetValue( pipeName, out var endpoint ) ? endpoint : null;

        public void Dispose()
        {
            if ( this.IsStarted )
            {
                _started.TryRemove( this.PipeName, out _ );
                this.IsStarted = false;
            }
        }
    }

    /// <summary>Sends events to every client connected to its endpoint.</summary>
    public class EventHubRpcService : RpcService
    {
        private readonly ServerEndpoint _endpoint;
        private ImmutableList<Action<RpcEventData>> _subscribers = ImmutableList<Action<RpcEventData>>.Empty;

        public EventHubRpcService( ServerEndpoint endpoint ) => this._endpoint = endpoint;

        internal void Subscribe( Action<RpcEventData> subscriber ) => ImmutableInterlocked.Update( ref this._subscribers, l => l.Add( subscriber ) );

        internal void Unsubscribe( Action<RpcEventData> subscriber ) => ImmutableInterlocked.Update( ref this._subscribers, l => l.Remove( subscriber ) );

        public Task ForwardEventAsync( RpcEventData eventData )
        {
            foreach ( var subscriber in this._subscribers )
            {
                try
                {
                    subscriber( eventData );
                }
                catch ( Exception e )
                {
                    var handler = (IRpcExceptionHandler?) this._endpoint.ServiceProvider.GetService( typeof(IRpcExceptionHandler) );
                    var loggerFactory = (ILoggerFactory?) this._endpoint.ServiceProvider.GetService( typeof(ILoggerFactory) );

                    if ( handler == null || loggerFactory == null )
                    {
                        throw;
                    }

                    handler.OnException( e, loggerFactory.GetLogger( "EventHub" ) );
                }
            }

            return Task.CompletedTask;
        }
    }

    /// <summary>The client side of an event hub: raises the events that the hub sends.</summary>
    public class EventHubClient
    {
        public event Action<RpcEventData>? EventReceived;

        internal void OnEvent( RpcEventData data ) => this.EventReceived?.Invoke( data );
    }

    /// <summary>An endpoint that connects to the server endpoint of a pipe name and receives its events.</summary>
    public abstract class ClientEndpoint : IDisposable
    {
        private EventHubRpcService? _hub;

        protected ClientEndpoint( IServiceProvider serviceProvider, string pipeName )
        {
            this.ServiceProvider = serviceProvider;
            this.PipeName = pipeName;
        }

        public IServiceProvider ServiceProvider { get; }

        public string PipeName { get; }

        public EventHubClient Client { get; } = new();

        public bool IsConnected => this._hub != null;

        /// <summary>Connects to the server endpoint; connecting again does nothing.</summary>
        public Task ConnectAsync( CancellationToken cancellationToken = default )
        {
            if ( this._hub == null )
            {
                var server = ServerEndpoint.Find( this.PipeName )
                             ?? throw new InvalidOperationException( $"No endpoint listens on '{this.PipeName}'." );

                this._hub = server.Services.OfType<EventHubRpcService>().FirstOrDefault()
                            ?? throw new InvalidOperationException( $"The endpoint '{this.PipeName}' has no event hub." );

                this._hub.Subscribe( this.Client.OnEvent );
            }

            return Task.CompletedTask;
        }

        public void Dispose()
        {
            this._hub?.Unsubscribe( this.Client.OnEvent );
            this._hub = null;
        }
    }
}

namespace Metalama.Framework.DesignTime.Rpc.Notifications
{
    /// <summary>The endpoint of a project changed: listeners must reconnect.</summary>
    [Serializable]
    public sealed class EndpointChangedEventData : RpcEventData
    {
        public EndpointChangedEventData( Guid projectId ) => this.ProjectId = projectId;

        public Guid ProjectId { get; }
    }

    /// <summary>A project was compiled again; a partial compilation lists the syntax trees it changed.</summary>
    [Serializable]
    public sealed class CompilationResultChangedEventData : RpcEventData
    {
        public CompilationResultChangedEventData( string? projectKey, bool isPartialCompilation, ImmutableArray<string> syntaxTreePaths )
        {
            this.ProjectKey = projectKey;
            this.IsPartialCompilation = isPartialCompilation;
            this.SyntaxTreePaths = syntaxTreePaths;
        }

        public string? ProjectKey { get; }

        public bool IsPartialCompilation { get; }

        public ImmutableArray<string> SyntaxTreePaths { get; }
    }
}
