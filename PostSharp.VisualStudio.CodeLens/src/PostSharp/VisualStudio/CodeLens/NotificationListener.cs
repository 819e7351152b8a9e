/*
 * Routes invalidate callbacks from CodeLens clients to the compilation-change notifications of
 * each project. NotificationListener keeps one ProjectChangeListener per project GUID, plus one
 * client endpoint per pipe name that all projects share. On the first registration for a project,
 * its listener is initialized: it asks the parent provider's callback service for the hub's pipe
 * names, connects to each endpoint and subscribes to its events. A partial compilation change runs
 * only the callbacks of the listed files, and a full change runs all of them. An endpoint change
 * starts a background reinitialization and invalidates every client.
 */
using Metalama.Backstage.Diagnostics;
using Metalama.Backstage.Extensibility;
using Metalama.Backstage.Telemetry;
using Metalama.Framework.DesignTime.Rpc;
using Metalama.Framework.DesignTime.Rpc.Notifications;
using Microsoft.VisualStudio.Language.CodeLens.Remoting;
using PostSharp.VisualStudio.CodeLens.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.CodeLens
{
    internal class NotificationListener
    {
        private readonly CodeLensProvider _parent;
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger _logger;
        /// <summary>
        /// Keyed by project GUID; an entry is added on the first RegisterClientAsync for that
        /// project and is not removed by any shown member.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, ProjectChangeListener> _projectChangeListeners = new();
        /// <summary>
        /// Keyed by pipe name, so projects whose hubs report the same pipe reuse one endpoint
        /// object.
        /// </summary>
        private readonly ConcurrentDictionary<string, CodeLensProcessClientEndpoint> _endpoints = new();

        public NotificationListener( CodeLensProvider parent )
        {
            this._parent = parent;
            // The service provider is read from the static initializer once, at construction, and
            // the logger comes from it.
            this._serviceProvider = CodeLensServiceInitializer.ServiceProvider;
            this._logger = this._serviceProvider.GetLoggerFactory().GetLogger( "NotificationListener" );
        }

        private async ValueTask<CodeLensProcessClientEndpoint> GetNotificationListenerAsync( string pipeName )
        {
            // ConnectAsync is called on every lookup, not only when the endpoint is first created.
            var endpoint = this._endpoints.GetOrAdd( pipeName, _ => new CodeLensProcessClientEndpoint( this._serviceProvider, pipeName ) );

            await endpoint.ConnectAsync( CancellationToken.None );
            return endpoint;
        }

        private async ValueTask<ProjectChangeListener> GetProjectChangeListenerAsync( Guid projectId )
        {
            // Concurrent callers for one project may both run the factory, but only one instance
            // is kept; InitializeAsync is awaited every time, and its guard on _initializeTask
            // lets only the first caller do the work.
            var handler = this._projectChangeListeners.GetOrAdd( projectId, p => new ProjectChangeListener( this, p ) );
            await handler.InitializeAsync();

            return handler;
        }

        /// <summary>
        /// Initialization is awaited before the callback is stored, so if it fails the exception
        /// propagates and the callback is not registered.
        /// </summary>
        public async ValueTask RegisterClientAsync( Guid projectGuid, string syntaxTreeFilePath, Action invalidateAction )
        {
            this._logger.Trace?.Log( $"RegisterClient( '{projectGuid}', '{syntaxTreeFilePath}')" );

            var handler = await this.GetProjectChangeListenerAsync( projectGuid );

            handler.RegisterClient( syntaxTreeFilePath, invalidateAction );
        }

        /// <summary>
        /// Does nothing for a project that never registered, and never triggers initialization.
        /// </summary>
        public void UnregisterClient( Guid projectGuid, string filePath, Action invalidateAction )
        {
            this._logger.Trace?.Log( $"UnregisterClient( '{projectGuid}', '{filePath}')" );

            if ( this._projectChangeListeners.TryGetValue( projectGuid, out var handler ) )
            {
                handler.UnregisterClient( filePath, invalidateAction );
            }
        }

        private class ProjectChangeListener
        {
            private readonly NotificationListener _parent;
            private readonly Guid _projectGuid;
            /// <summary>
            /// Maps file path to callbacks; each list is locked on its own whenever it is read or
            /// changed, duplicates are kept, and Remove drops one occurrence.
            /// </summary>
            private readonly ConcurrentDictionary<string, List<Action>> _clients = new();
            /// <summary>
            /// A plain list that is not synchronized, so only one initialization at a time may add
            /// to it or clear it.
            /// </summary>
            private readonly List<CodeLensProcessClientEndpoint> _notificationEndpoints = new( 2 );

            /// <summary>
            /// Holds the current or latest initialization task; it stays null until the first
            /// InitializeAsync.
            /// </summary>
            private volatile Task<bool>? _initializeTask;

            public ProjectChangeListener( NotificationListener parent, Guid projectGuid )
            {
                this._parent = parent;
                this._projectGuid = projectGuid;
            }

            public Task InitializeAsync()
            {
                return this.InitializeAsync( false );
            }

            private async Task InitializeAsync( bool reinitialize )
            {
                var initializeTaskCompletionSource = new TaskCompletionSource<bool>();

                if ( reinitialize )
                {
                    // The new task is published unconditionally, so first-time callers arriving
                    // during a reinitialization wait for it rather than the old one.
                    var oldInitializeTask = Interlocked.Exchange( ref this._initializeTask, initializeTaskCompletionSource.Task );

#pragma warning disable VSTHRD003 // Avoid awaiting foreign Tasks
                    if ( oldInitializeTask != null )
                    {
                        // Waits for the previous initialization so it is no longer adding
                        // endpoints to the unsynchronized list before Unsubscribe clears it. A
                        // failure of the previous initialization was reported by it and does not
                        // stop this one, which already holds the published task.
                        await oldInitializeTask.ContinueWith( _ => { }, TaskScheduler.Default );
                        this.Unsubscribe();
                    }
                }
                else
                {
                    // Only the caller that replaces null does the work, and the others await its
                    // task. A failed task stays in place, so later calls rethrow the same
                    // exception until a reinitialization replaces it.
                    var oldInitializeTask = Interlocked.CompareExchange( ref this._initializeTask, initializeTaskCompletionSource.Task, null );

                    if ( oldInitializeTask != null )
                    {
                        await oldInitializeTask;

                        return;
                    }
                }

                try
                {
                    // Asks the provider, through the callback service, for the notification hub
                    // info of this project GUID.
                    var hubs = await this._parent._parent.CallbackService.Value.InvokeAsync<NotificationHubInfo>(
                        (IAsyncCodeLensDataPointProvider) this._parent._parent,
                        "GetNotificationHubInfoAsync",
                        new object[] { this._projectGuid },
                        CancellationToken.None );

                    // Pipes are connected one by one; if one fails, the endpoints added earlier
                    // stay in the list, but Subscribe is not reached.
                    foreach ( var pipeName in hubs.PipeNames )
                    {
                        this._notificationEndpoints.Add( await this._parent.GetNotificationListenerAsync( pipeName ) );
                    }

                    // Subscribing happens only after every endpoint is added, so events never
                    // arrive while the list is still being filled.
                    this.Subscribe();

                    initializeTaskCompletionSource.SetResult( true );
                }
                catch ( Exception e )
                {
                    // The failure is logged and reported, then set on the task so waiting callers
                    // see the same exception, and rethrown to this caller.
                    this._parent._logger.Error?.Log( e.ToString() );
                    CodeLensServiceInitializer.ServiceProvider.GetBackstageService<IExceptionReporter>()?.ReportException( e );
                    initializeTaskCompletionSource.SetException( e );

                    throw;
                }
            }

            private void Subscribe()
            {
                foreach ( var endpoint in this._notificationEndpoints )
                {
                    endpoint.Client.EventReceived += this.OnEventReceived;
                }
            }

            private void Unsubscribe()
            {
                foreach ( var endpoint in this._notificationEndpoints )
                {
                    endpoint.Client.EventReceived -= this.OnEventReceived;
                }
                // Clearing lets the next initialization start from an empty list instead of adding
                // duplicate endpoints.
                this._notificationEndpoints.Clear();
            }

            private void OnEventReceived( RpcEventData data )
            {
                // Event types other than these two are ignored.
                switch ( data )
                {
                    case EndpointChangedEventData:
                        this.OnNotificationEndpointChanged();

                        break;

                    case CompilationResultChangedEventData compilationResultChangedEventData:
                        this.OnCompilationResultChanged( compilationResultChangedEventData );

                        break;
                }
            }

            private void OnCompilationResultChanged( CompilationResultChangedEventData data )
            {
                this._parent._logger.Trace?.Log( $"OnCompilationResultChanged" );

                // For example, with SyntaxTreePaths {a.cs, b.cs} and only a.cs registered, only
                // the a.cs callbacks run.
                if ( data.IsPartialCompilation )
                {
                    foreach ( var syntaxTreePath in data.SyntaxTreePaths )
                    {
                        if ( this._clients.TryGetValue( syntaxTreePath, out var actions ) )
                        {
                            // Callbacks run while the list is locked, so registering or
                            // unregistering for the same path waits until they finish.
                            lock ( actions )
                            {
                                foreach ( var action in actions )
                                {
                                    action();
                                }
                            }
                        }
                    }
                }
                else
                {
                    this.InvalidateAll();
                }
            }

            /// <summary>
            /// Walks every path's list, running its callbacks under that list's lock.
            /// </summary>
            private void InvalidateAll()
            {
                foreach ( var clientCallback in this._clients.Values )
                {
                    lock ( clientCallback )
                    {
                        foreach ( var action in clientCallback )
                        {
                            action();
                        }
                    }
                }
            }

            private void OnNotificationEndpointChanged()
            {
                this._parent._logger.Trace?.Log( $"OnNotificationEndpointChanged" );

                // This is fire-and-forget: nothing awaits the task, so its exceptions are logged
                // and reported here.
                Task.Run( async () =>
                {
                    try
                    {
                        await this.InitializeAsync( true );
                    }
                    catch ( Exception e )
                    {
                        this._parent._logger.Error?.Log( e.ToString() );
                        CodeLensServiceInitializer.ServiceProvider.GetBackstageService<IExceptionReporter>()?.ReportException( e );
                    }
                } );

                // Clients are invalidated right away, without waiting for the reinitialization to
                // finish.
                this.InvalidateAll();
            }

            public void RegisterClient( string syntaxTreeFilePath, Action invalidateAction )
            {
                // The list for a path is created on its first registration and remains, possibly
                // empty, after all its callbacks are unregistered.
                var collection = this._clients.GetOrAdd( syntaxTreeFilePath, _ => new List<Action>() );

                lock ( collection )
                {
                    collection.Add( invalidateAction );
                }
            }

            public void UnregisterClient( string filePath, Action invalidateAction )
            {
                if ( this._clients.TryGetValue( filePath, out var collection ) )
                {
                    lock ( collection )
                    {
                        collection.Remove( invalidateAction );
                    }
                }
            }
        }
    }
}
