/*
 * Runs an RPC server endpoint that exposes one event hub service and turns each solution update
 * into change notifications for every project target. Startup launches the endpoint first, then
 * waits for the workspace info and subscribes to its SolutionUpdated event. Each update then walks
 * the current solution's projects and targets and forwards two events per target. Initialization
 * is reported as already complete, so callers never wait.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;
using Metalama.Framework.DesignTime.Rpc;
using Metalama.Framework.DesignTime.Rpc.Notifications;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Services;
using PostSharp.VisualStudio.Abstractions.Services.CodeLens;
using Microsoft.CodeAnalysis;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;

namespace PostSharp.VisualStudio.Package.CodeLens
{
    [AutoExportService( typeof(IAsyncAutoStartService), typeof(VsxProjectsNotificationHub) ), Shared]
    public class VsxProjectsNotificationHub : ServerEndpoint, IAsyncAutoStartService, IAsyncInitializedService
    {
        /// <summary>
        /// A new GUID in the name gives each instance a distinct endpoint name.
        /// </summary>
        public VsxProjectsNotificationHub() : base( VsxCodeLensServices.Instance,
                                                               $"PostSharp_VisualStudio_VsxProjects_{Guid.NewGuid()}" )
        {
            // Built in the constructor so CreateServices can hand out the same instance.
            this.EventHub = new EventHubRpcService( this );
        }

        [Import]
        public AsyncRef<IWorkspaceInfo> WorkspaceInfo { get; private set; }

        internal EventHubRpcService EventHub { get; }

        protected override IEnumerable<RpcService> CreateServices()
        {
            yield return this.EventHub;
        }

        bool IAsyncInitializedService.IsInitialized => true;

        event EventHandler IAsyncInitializedService.Initialized
        {
            // The service reports itself initialized from the start, so subscribing to Initialized
            // is refused.
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        async Task IAsyncAutoStartService.StartServiceAsync( CancellationToken cancellationToken )
        {
            // If the workspace wait is cancelled, the endpoint stays started but no solution
            // handler is attached.
            Start();

            // Wait for WorkspaceInfo.
            var workspaceInfo = await this.WorkspaceInfo.GetValueAsync( cancellationToken );

            ((IWorkspaceStatusService) workspaceInfo).SolutionUpdated += this.OnSolutionUpdated;
        }

        Task IAsyncInitializedService.WhenInitializedAsync( CancellationToken cancellationToken )
        {
            return Task.CompletedTask;
        }

        private void OnSolutionUpdated( object? sender, EventArgs e )
        {
            // Value is only read here after StartServiceAsync has resolved it and subscribed this
            // handler.
            var solution = this.WorkspaceInfo.Value.Solution;

            if ( solution != null )
            {
                foreach ( var project in solution.Projects )
                {
                    foreach ( var target in project.Targets )
                    {
                        this.OnProjectChanged( target.RoslynProjectId );
                    }
                }
            }
        }

        private void OnProjectChanged( ProjectId projectId )
        {
            // The returned tasks are not awaited, so both events are sent without waiting here.
            this.EventHub.ForwardEventAsync( new EndpointChangedEventData( projectId.Id ) );

            // Sent with no compilation details: null, false and an empty list.
            this.EventHub.ForwardEventAsync( new CompilationResultChangedEventData( null, false, ImmutableArray<string>.Empty ) );
        }
    }
}
