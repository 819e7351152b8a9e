using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.VisualStudio.Language.CodeLens;
using Microsoft.VisualStudio.Language.CodeLens.Remoting;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.Services.Metrics;
using PostSharp.VisualStudio.CodeLens.Common;

namespace PostSharp.VisualStudio.Abstractions.Services.AspectFramework
{
    public enum AspectFrameworkKind
    {
        None,
        SollaRen,
        Metalama,
        PostSharp = SollaRen
    }

    /// <summary>
    /// An aspect framework that the extension supports: it says which projects use it and gives their
    /// aspect data, licensing, metrics and CodeLens content.
    /// </summary>
    public interface IAspectFramework : IAsyncInitializedService
    {
        AspectFrameworkKind Kind { get; }

        /// <summary>The order in which frameworks are asked whether they support a project.</summary>
        int Ordinal { get; }

        bool IsProjectSupported( Project project );

        IAspectDatabase GetAspectDatabase( IProjectTargetInfo projectInfo );

        IProjectWatcher GetProjectWatcher( IProjectTargetInfo projectInfo );

        void OnVsxFirstInitialized();

        IBuildOutputLoader BuildOutputLoader { get; }

        IAspectFrameworkLicensing Licensing { get; }

        IProjectMetricsFactory Metrics { get; }

        IAspectCodeLensProvider CodeLensProvider { get; }

        bool AreMetricsSupported { get; }
    }

    /// <summary>
    /// An aspect class of a project.
    /// </summary>
    public interface IAspectClass
    {
    }

    /// <summary>
    /// An annotation that an aspect puts on a declaration.
    /// </summary>
    public interface IAspectAnnotation
    {
    }

    /// <summary>
    /// An aspect applied to a declaration.
    /// </summary>
    public interface IAspectInstance
    {
        ICodeLocation DefinedOn { get; }

        IEnumerable<IAspectTarget> Targets { get; }
    }

    /// <summary>
    /// A declaration that an aspect instance applies to, and the transformations made there.
    /// </summary>
    public interface IAspectTarget
    {
        DeclarationInfo TargetDeclaration { get; }

        IEnumerable<IAspectTransformation> Transformations { get; }
    }

    /// <summary>
    /// A change that an aspect class made to a declaration, with the command that shows it, if any.
    /// </summary>
    public interface IAspectTransformation
    {
        DeclarationInfo TargetDeclaration { get; }

        TypeDeclarationInfo AspectClass { get; }

        string Description { get; }

        ITransformationCommand? Command { get; }
    }

    /// <summary>
    /// The aspect classes of a project target and their instances.
    /// </summary>
    public interface IAspectDatabase
    {
        event Action<string> AspectClassesChanged;

        event Action<string> AspectInstancesChanged;

        Task<IEnumerable<TypeDeclarationInfo>> GetAspectClassesAsync( CancellationToken cancellationToken );

        Task<IEnumerable<IAspectInstance>> GetAspectInstancesAsync( TypeDeclarationInfo aspectClass, CancellationToken cancellationToken );

        void Reset();
    }

    /// <summary>
    /// The licences of an aspect framework, as the extension checks them.
    /// </summary>
    public interface IAspectFrameworkLicensing : IAsyncInitializedService, INotifyPropertyChanged
    {
        bool IsEvaluationOpen { get; }

        bool HasUserLicense { get; }

        bool IsSubscriptionGracePeriod { get; }

        ValueTask<bool> IsProjectLicensedAsync( Project project, Func<string, ValueTask<string>> msBuildPropertyReader );
    }

    /// <summary>
    /// The CodeLens content of an aspect framework.
    /// </summary>
    public interface IAspectCodeLensProvider
    {
        Task<CodeLensDataPointDescriptor> GetDataPointSummaryAsync( CodeLensDescriptor descriptor, CodeLensDescriptorContext descriptorContext, CancellationToken cancellationToken );

        Task<CodeLensDetailsDescriptor> GetDataPointDetailsAsync( CodeLensDescriptor descriptor, CodeLensDescriptorContext descriptorContext, CancellationToken cancellationToken );

        Task<NotificationHubInfo> GetNotificationHubInfoAsync( Guid projectGuid, CancellationToken cancellationToken );
    }
}

namespace PostSharp.VisualStudio.Abstractions.Model.ProjectSystem
{
    /// <summary>
    /// Loads what the build of a project target produced for the extension.
    /// </summary>
    public interface IBuildOutputLoader
    {
        event EventHandler<EventArgs> QueueEmpty;

        bool IsQueueEmpty { get; }

        Task LoadAsync( IProjectTargetInfo project, CancellationToken token );

        Task UnloadAsync( IProjectTargetInfo project );

        Task CleanUpAsync();
    }

    /// <summary>
    /// Watches the build output of a project target.
    /// </summary>
    public interface IProjectWatcher : IDisposable
    {
        event EventHandler Dirty;

        Task LoadAsync( CancellationToken cancellationToken );

        void Refresh();
    }

}

namespace PostSharp.VisualStudio.Abstractions.Services.Metrics
{
    /// <summary>
    /// Lines of code of a project target, and the lines its aspects avoided.
    /// </summary>
    public interface IProjectMetrics
    {
        bool MetricsSupported { get; }

        string ProjectName { get; }

        int? LinesOfCodeAvoided { get; }

        int? TotalLinesOfCode { get; }
    }

    public interface IProjectMetricsFactory
    {
        IProjectMetrics GetMetrics( IProjectTargetInfo projectTargetInfo );
    }
}
