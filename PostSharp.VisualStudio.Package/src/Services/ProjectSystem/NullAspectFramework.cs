/*
 * Provides a do-nothing aspect framework that reports Kind None. One shared instance, built by the
 * private constructor, holds a single empty aspect database, build output loader, licensing
 * object, metrics factory and CodeLens provider, and hands the same objects out on every access.
 * Queries return empty arrays, false, null counts or completed tasks, and most event subscriptions
 * are silently dropped. IsProjectSupported, Ordinal and the Initialized events throw
 * NotSupportedException instead. Initialization reports itself already complete, so awaiting it
 * does not wait.
 */
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.Services;
using PostSharp.VisualStudio.Abstractions.Services.AspectFramework;
using PostSharp.VisualStudio.Abstractions.Services.Metrics;
using PostSharp.VisualStudio.CodeLens.Common;
using Microsoft.CodeAnalysis;
using Microsoft.VisualStudio.Language.CodeLens;
using Microsoft.VisualStudio.Language.CodeLens.Remoting;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Package.Services.ProjectSystem
{
    /// <summary>
    /// All state is assigned once in the private constructor and never changed afterwards, which
    /// lets the single Instance be shared by every caller.
    /// </summary>
    [Immutable]
    internal class NullAspectFramework : IAspectFramework
    {
        /// <summary>
        /// Every project gets this same empty database, since it keeps no per-project state.
        /// </summary>
        private readonly IAspectDatabase _nullAspectDatabase;

        /// <summary>
        /// This is the only way to get an object, because the constructor is private.
        /// </summary>
        public static NullAspectFramework Instance { get; } = new NullAspectFramework();

        public AspectFrameworkKind Kind => AspectFrameworkKind.None;

        /// <summary>
        /// Throws instead of answering, so callers cannot use this object to decide whether a
        /// project is supported.
        /// </summary>
        public bool IsProjectSupported( Project project )
        {
            throw new NotSupportedException();
        }

        public IAspectDatabase GetAspectDatabase( IProjectTargetInfo projectInfo )
        {
            return this._nullAspectDatabase;
        }

        /// <summary>
        /// Unlike the database, a new watcher is created on each call; it never raises Dirty, and
        /// Refresh and Dispose do nothing.
        /// </summary>
        public IProjectWatcher GetProjectWatcher( IProjectTargetInfo projectInfo )
        {
            return new NullProjectWatcher();
        }

        /// <summary>
        /// Reports itself as already initialized, and WhenInitializedAsync returns a completed
        /// task, so callers that await initialization go on at once.
        /// </summary>
        bool IAsyncInitializedService.IsInitialized => true;

        Task IAsyncInitializedService.WhenInitializedAsync( CancellationToken cancellationToken ) => Task.CompletedTask;

        public void OnVsxFirstInitialized() { }

        public IBuildOutputLoader BuildOutputLoader { get; }

        public IAspectFrameworkLicensing Licensing { get; }

        public IProjectMetricsFactory Metrics { get; }

        public IAspectCodeLensProvider CodeLensProvider { get; }

        public bool AreMetricsSupported => false;

        /// <summary>
        /// Reading Ordinal throws NotSupportedException.
        /// </summary>
        public int Ordinal => throw new NotSupportedException();

        /// <summary>
        /// Adding or removing a handler throws NotSupportedException, unlike the other events here,
        /// which accept handlers and discard them.
        /// </summary>
        event EventHandler IAsyncInitializedService.Initialized
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        /// <summary>
        /// Each helper is built once here; the getter-only properties cannot be reassigned later.
        /// </summary>
        private NullAspectFramework()
        {
            _nullAspectDatabase = new NullAspectDatabase();
            BuildOutputLoader = new NullBuildOutputLoader();
            Licensing = new NullLicensing();
            Metrics = new NullMetricsFactory();
            CodeLensProvider = new NullAspectCodeLensProvider();
        }

        /// <summary>
        /// Returns a new NullMetrics for each call, wrapping the given project info so that only
        /// the project name is real.
        /// </summary>
        private class NullMetricsFactory : IProjectMetricsFactory
        {
            public IProjectMetrics GetMetrics( IProjectTargetInfo projectTargetInfo )
            {
                return new NullMetrics( projectTargetInfo );
            }
        }

        private class NullProjectWatcher : IProjectWatcher
        {
            public event EventHandler Dirty
            {
                add { }
                remove { }
            }

            public Task LoadAsync( CancellationToken cancellationToken )
            {
                return Task.CompletedTask;
            }

            public void Refresh() { }

            public void Dispose() { }
        }

        [Immutable]
        private class NullMetrics : IProjectMetrics
        {
            public NullMetrics( IProjectTargetInfo projectTargetInfo ) {
                _projectTargetInfo = projectTargetInfo;
            }

            private readonly IProjectTargetInfo _projectTargetInfo;

            public bool MetricsSupported => true;

            /// <summary>
            /// Reads the name from the wrapped project info on each access, so a null info passed
            /// to GetMetrics fails here rather than at construction.
            /// </summary>
            public string ProjectName => _projectTargetInfo.Name;

            /// <summary>
            /// Null, not zero, so these counts read as unknown rather than measured as nothing.
            /// </summary>
            public int? LinesOfCodeAvoided => null;

            public int? TotalLinesOfCode => null;
        }

        /// <summary>
        /// Both queries complete at once with empty arrays. The change events keep no handlers, so
        /// they never fire, and Reset has nothing to clear.
        /// </summary>
        private class NullAspectDatabase : IAspectDatabase
        {
            public Task<IEnumerable<TypeDeclarationInfo>> GetAspectClassesAsync( CancellationToken cancellationToken )
                => Task.FromResult<IEnumerable<TypeDeclarationInfo>>( Array.Empty<TypeDeclarationInfo>() );

            public Task<IEnumerable<IAspectInstance>> GetAspectInstancesAsync( TypeDeclarationInfo aspectClass, CancellationToken cancellationToken )
                => Task.FromResult<IEnumerable<IAspectInstance>>( Array.Empty<IAspectInstance>() );
            event Action<string> IAspectDatabase.AspectClassesChanged
            {
                add { }
                remove { }
            }
            event Action<string> IAspectDatabase.AspectInstancesChanged
            {
                add { }
                remove { }
            }
            void IAspectDatabase.Reset() { }
        }

        /// <summary>
        /// Reports no evaluation, no user license and no grace period. IsProjectLicensedAsync
        /// returns false without calling msBuildPropertyReader.
        /// </summary>
        private class NullLicensing : IAspectFrameworkLicensing
        {
            public event PropertyChangedEventHandler PropertyChanged
            {
                add {}
                remove {}
            }
            /// <summary>
            /// Like the outer class, this throws on subscribe or unsubscribe, while PropertyChanged
            /// above silently ignores handlers.
            /// </summary>
            event EventHandler IAsyncInitializedService.Initialized
            {
                add => throw new NotSupportedException();
                remove => throw new NotSupportedException();
            }
            public bool IsEvaluationOpen => false;
            public bool HasUserLicense => false;
            public bool IsSubscriptionGracePeriod => false;
            bool IAsyncInitializedService.IsInitialized => true;

            Task IAsyncInitializedService.WhenInitializedAsync( CancellationToken cancellationToken ) => Task.CompletedTask;

            public ValueTask<bool> IsProjectLicensedAsync( Project project, Func<string, ValueTask<string>> msBuildPropertyReader )
            => new ValueTask<bool>( false );
        }

        /// <summary>
        /// Load and unload complete at once without loading anything. IsQueueEmpty is always true
        /// and QueueEmpty never fires, so code waiting for an empty queue goes on immediately.
        /// </summary>
        private class NullBuildOutputLoader : IBuildOutputLoader
        {
            public Task UnloadAsync( IProjectTargetInfo project ) => Task.CompletedTask;

            public Task LoadAsync( IProjectTargetInfo project, CancellationToken token ) => Task.CompletedTask;

            public event EventHandler<EventArgs> QueueEmpty
            {
                add { }
                remove { }
            }

            public bool IsQueueEmpty => true;

            public Task CleanUpAsync() => Task.CompletedTask;
        }

        private class NullAspectCodeLensProvider : IAspectCodeLensProvider
        {
            /// <summary>
            /// Each CodeLens summary shows a fixed "0 aspects" label, with a tooltip explaining
            /// that no framework is installed.
            /// </summary>
            public Task<CodeLensDataPointDescriptor> GetDataPointSummaryAsync( CodeLensDescriptor descriptor, CodeLensDescriptorContext descriptorContext, CancellationToken cancellationToken ) =>
                Task.FromResult( new CodeLensDataPointDescriptor()
                {
                    Description = "0 aspects",
                    TooltipText = "No aspect framework installed."
                } );

            /// <summary>
            /// The details carry one AnnotationDetails entry with the same message as the summary
            /// tooltip.
            /// </summary>
            public Task<CodeLensDetailsDescriptor> GetDataPointDetailsAsync( CodeLensDescriptor descriptor, CodeLensDescriptorContext descriptorContext, CancellationToken cancellationToken ) =>
                Task.FromResult( new CodeLensDetailsDescriptor()
                {
                    AdditionalCustomData = new RpcServiceCollection<object>( new AnnotationDetails( "No aspect framework installed." ) )
                } );

            /// <summary>
            /// Completes with a null result, using the null-forgiving operator, so no notification
            /// hub is supplied.
            /// </summary>
            public Task<NotificationHubInfo> GetNotificationHubInfoAsync( Guid projectGuid, CancellationToken cancellationToken ) =>
                Task.FromResult<NotificationHubInfo>( null! );
        }
    }
}
