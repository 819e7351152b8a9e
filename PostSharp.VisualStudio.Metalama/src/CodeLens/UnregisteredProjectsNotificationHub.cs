using Metalama.Framework.DesignTime.Rpc;
using Metalama.Framework.DesignTime.Rpc.Notifications;
using Microsoft.CodeAnalysis;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.CodeLens.Common;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Metalama.CodeLens
{
    [AutoExportService( typeof(IAsyncAutoStartService) ), Shared]
    [DependentService( typeof(IInitializedService) )]
    internal class UnregisteredProjectsNotificationHubService : AsyncInitializedObject, IAsyncAutoStartService
    {
        /// <summary>
        /// The hub's pipe name, which the CodeLens provider hands to the lenses of the projects whose compiler
        /// has no service hub. A fresh GUID keeps it from colliding with the pipe of another instance or an earlier run.
        /// </summary>
        internal static string PipeName { get; } = $"Metalama_UnregisteredProjects_{Guid.NewGuid()}";

        [Import] private MetalamaServiceProvider? MetalamaServiceProvider { get; set; }

        public Task StartServiceAsync( CancellationToken cancellationToken )
        {
            // The hub is not stored anywhere, so it is reachable only through its pipe name and the
            // event subscription it makes on the service provider.
            new UnregisteredProjectsNotificationHub( PipeName, this.MetalamaServiceProvider! ).Start();

            return Task.CompletedTask;
        }
    }

    internal class UnregisteredProjectsNotificationHub : ServerEndpoint
    {
        public UnregisteredProjectsNotificationHub( string pipeName, MetalamaServiceProvider metalamaServiceProvider ) : base(
            CodeLensServices.Instance,
            pipeName )
        {
            this.EventHub = new EventHubRpcService( this );

            // This subscription keeps the hub alive for as long as the service provider lives, and
            // it is never removed.
            metalamaServiceProvider.ProjectChangedDelayed += this.OnProjectChanged;
        }

        internal EventHubRpcService EventHub { get; }

        /// <summary>
        /// EventHub is the only service this endpoint exposes.
        /// </summary>
        protected override IEnumerable<RpcService> CreateServices()
            => new[]
            {
                this.EventHub
            };

        private void OnProjectChanged( ProjectId projectId )
        {
            // The event is fired and forgotten: the task is discarded, so the handler does not
            // wait for it and any failure goes unobserved here.
            _ = this.EventHub.ForwardEventAsync( new EndpointChangedEventData( projectId.Id ) );
        }
    }
}
