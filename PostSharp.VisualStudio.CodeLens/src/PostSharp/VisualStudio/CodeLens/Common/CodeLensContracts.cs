using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Language.CodeLens;
using Microsoft.VisualStudio.Language.CodeLens.Remoting;

namespace PostSharp.VisualStudio.CodeLens.Common
{
    /// <summary>
    /// The names of the pipes on which the IDE process sends the notifications of a project, and the
    /// version of the hub behind them.
    /// </summary>
    [Serializable]
    public sealed class NotificationHubInfo
    {
        public NotificationHubInfo( IReadOnlyList<string> pipeNames, Version? version )
        {
            this.PipeNames = pipeNames;
            this.Version = version;
        }

        public IReadOnlyList<string> PipeNames { get; }

        public Version? Version { get; }
    }

    /// <summary>
    /// A list that crosses the process boundary of the CodeLens service.
    /// </summary>
    [Serializable]
    public class RpcServiceCollection<T> : List<T>
    {
        public RpcServiceCollection( params T[] items ) : base( items ) { }
    }

    /// <summary>
    /// The text that the CodeLens details pane shows under an annotation.
    /// </summary>
    [Serializable]
    public sealed class AnnotationDetails
    {
        public AnnotationDetails( string description ) => this.Description = description;

        public string Description { get; }
    }

    /// <summary>
    /// The methods that the CodeLens service calls back in the IDE process, by name.
    /// </summary>
    public interface ICodeLensCallback
    {
        Task<CodeLensDataPointDescriptor?> GetDataPointSummaryAsync( CodeLensDescriptor descriptor, CodeLensDescriptorContext descriptorContext, CancellationToken cancellationToken );

        Task<CodeLensDetailsDescriptor> GetDataPointDetailsAsync( CodeLensDescriptor descriptor, CodeLensDescriptorContext descriptorContext, CancellationToken cancellationToken );

        Task<NotificationHubInfo> GetNotificationHubInfoAsync( Guid projectId, CancellationToken cancellationToken );
    }
}
