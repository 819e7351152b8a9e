/*
 * Acts as a single process-wide service locator. Catalogues mapping contract types to
 * implementation types are merged in until an announced total is reached, and only then are
 * lookups released. Each implementation type gets one lazily created, shared instance. Types
 * implementing IThreadAffineService are constructed on the Visual Studio main thread.
 * SetTotalCataloguesCount and the AddCatalogue calls may come in any order, but every lookup waits
 * until both sides agree.
 */
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;
using PostSharp.Settings;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Abstractions.DependencyInjection
{
    public class OwnServiceProvider
    {
        static OwnServiceProvider()
        {
            // Instance is assigned before module initialisation runs, so anything
            // EnsureInitialized reaches through Instance already sees it.
            Instance = new OwnServiceProvider();
            AbstractionsModule.EnsureInitialized();
        }

        /// <summary>
        /// Private, so Instance is the only provider.
        /// </summary>
        private OwnServiceProvider()
        {
            
        }

        public static OwnServiceProvider Instance { get; }
        /// <summary>
        /// Also serves as the lock object guarding both catalogue counters.
        /// </summary>
        private readonly OwnServiceCatalogue _catalogue = new OwnServiceCatalogue();
        /// <summary>
        /// Completed once the added count equals the total; every lookup awaits this gate.
        /// TrySetResult makes a repeated completion harmless.
        /// </summary>
        private readonly TaskCompletionSource<object?> _allCataloguesAddedEvent = new TaskCompletionSource<object?>();

        /// <summary>
        /// Keyed by implementation type, so contracts sharing an implementation share one instance.
        /// </summary>
        private readonly ConcurrentDictionary<Type, AsyncLazy<object>> _runtimeInstances = new();

        internal void AddCatalogue( OwnServiceCatalogue catalogue )
        {
            lock ( this._catalogue )
            {
                this._catalogue.AddAll( catalogue );
                this._cataloguesAddedCount++;
                this.UnfreezeIfAllCataloguesAdded();
            }
        }

        private int _cataloguesAddedCount;
        /// <summary>
        /// Stays null until announced. Comparisons with a null int? are false, so before then the
        /// gate stays closed and no overflow is reported.
        /// </summary>
        private int? _totalCataloguesCount;

        public void SetTotalCataloguesCount( int totalCataloguesCount )
        {
            lock ( this._catalogue )
            {
                // The total may be announced only once.
                if (this._totalCataloguesCount != null)
                {
                    throw new InvalidOperationException("Total catalogues count has already been set.");
                }

                this._totalCataloguesCount = totalCataloguesCount;
                this.UnfreezeIfAllCataloguesAdded();
            }
        }

        private void UnfreezeIfAllCataloguesAdded()
        {
            // With a total of 2, the first catalogue gives 1 ≠ 2, and the second gives 2 == 2 and
            // opens the gate.
            if (this._cataloguesAddedCount == this._totalCataloguesCount)
            {
                this._allCataloguesAddedEvent.TrySetResult(null);
            }
            else if (this._cataloguesAddedCount > this._totalCataloguesCount)
            {
                throw new InvalidOperationException(
                    $"{this._cataloguesAddedCount} catalogues have been added, but only {this._totalCataloguesCount} were expected.");
            }
        }

        private static bool IsGuiThreadRequired(Type implementationType)
        {
            return typeof(IThreadAffineService).IsAssignableFrom(implementationType);
        }

        private async ValueTask<AsyncLazy<object>> GetOrCreateActivatorAsync(Type implementationType, Func<Type,bool> isGuiThreadRequired)
        {
          
                // When the application closes, the wait is cancelled instead of blocking forever.
                await this._allCataloguesAddedEvent.Task.WithCancellation( ApplicationClosingCancellation.Token );

                // A lock-free fast path. GetOrAdd makes concurrent first callers agree on one
                // AsyncLazy, and a discarded one has created nothing because AsyncLazy runs its
                // factory only on GetValueAsync.
                if (!this._runtimeInstances.TryGetValue(implementationType, out var activator))
                {
                    if (isGuiThreadRequired(implementationType))
                    {
                        // Passing the joinable task factory lets AsyncLazy coordinate with the
                        // main thread while CreateInstanceAsync switches to it.
                        var joinableTaskFactory = ThreadHelper.JoinableTaskFactory;

                        activator = this._runtimeInstances.GetOrAdd(
                            implementationType,
                            t => new AsyncLazy<object>(
                                () => CreateInstanceAsync(t),
                                joinableTaskFactory ));
                    }
                    else
                    {
                        // Constructed synchronously on whichever thread first asks for the value.
                        activator = this._runtimeInstances.GetOrAdd(
                            implementationType,
                            t => new AsyncLazy<object>( () => Task.FromResult( Activator.CreateInstance( t ) ) ) );
                    }
                }

                return activator;
            
        }

        private async ValueTask<object> GetImplementationAsync(Type implementationType)
        {
            
                var activator = await this.GetOrCreateActivatorAsync(implementationType, IsGuiThreadRequired);
                // All callers await the same lazy value; the token cancels only this wait, not the
                // construction.
                return await activator.GetValueAsync(ApplicationClosingCancellation.Token);
        }

        internal async ValueTask<object?> GetServiceAsync(Type contractType)
        {
            // Unlike the activator path, this wait has no cancellation token.
            await this._allCataloguesAddedEvent.Task;

            // An unknown contract yields null rather than an error.
            if (!this._catalogue.TryGetValue(contractType, out var implementationTypes))
            {
                return null;
            }

            // Any count other than one throws; multi-implementation contracts go through
            // GetServicesAsync.
            if (implementationTypes.Count != 1)
            {
                throw new InvalidOperationException(
                    $"More than one instance of the {contractType.FullName} service are available. Use GetServices.");
            }

            var singleImplementation = implementationTypes[0];
            return await this.GetImplementationAsync(singleImplementation);
        }

        /// <summary>
        /// Appends the instances to the caller's list in catalogue order, one at a time. An unknown
        /// contract leaves the list unchanged.
        /// </summary>
        internal async ValueTask GetServicesAsync( Type contractType, IList list )
        {
            await this._allCataloguesAddedEvent.Task;

            if ( this._catalogue.TryGetValue( contractType, out var implementationTypes ) )
            {
                foreach ( var implementationType in implementationTypes)
                {
                   list.Add( await this.GetImplementationAsync( implementationType ) );
                }
            }
        }

        /// <summary>
        /// Starts the services exported as <see cref="IAutoStartService"/> and <see cref="IAsyncAutoStartService"/>, once every
        /// catalogue is in. Each service is created and started on its own, so one that fails does not hold back the others.
        /// </summary>
        public async Task StartServicesAsync( CancellationToken cancellationToken )
        {
            await this._allCataloguesAddedEvent.Task;

            var starts = new List<Task>();

            foreach ( var contractType in new[] { typeof(IAutoStartService), typeof(IAsyncAutoStartService) } )
            {
                if ( this._catalogue.TryGetValue( contractType, out var implementationTypes ) )
                {
                    // Each implementation gets its own task, so the services are created and
                    // started concurrently.
                    starts.AddRange( implementationTypes.Select( async implementationType =>
                    {
                        // The IAutoStartService case is matched first, so an object implementing
                        // both interfaces gets only StartService.
                        switch ( await this.GetImplementationAsync( implementationType ) )
                        {
                            case IAutoStartService service:
                                service.StartService();
                                break;

                            case IAsyncAutoStartService service:
                                await service.StartServiceAsync( cancellationToken );
                                break;
                        }
                    } ) );
                }
            }

            // Awaits every start; a failure surfaces only after all the tasks have finished.
            await Task.WhenAll( starts );
        }

        internal static async Task<object> CreateInstanceAsync( Type implType )
        {
            // The current scheduler is captured so that, after construction on the main thread,
            // the method returns to it rather than staying on the UI thread.
            var taskScheduler = TaskScheduler.Current;
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            var instance = Activator.CreateInstance( implType );
            await taskScheduler;
            return instance;
        }
    }
}
