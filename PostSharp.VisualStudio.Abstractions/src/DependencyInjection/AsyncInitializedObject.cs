using Metalama.Backstage.Diagnostics;
using Metalama.Backstage.Extensibility;
using Microsoft.VisualStudio.Threading;
using PostSharp.Extensibility;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Abstractions.DependencyInjection;

/// <summary>
/// Base for services whose imported dependencies are filled in and then initialized asynchronously,
/// with cancellation on early disposal.
/// </summary>
[SuppressWarning("THR025")]
public abstract class AsyncInitializedObject : IAsyncInitializedService, IDisposable
{
    private readonly TaskCompletionSource<bool> _initializeTask;
    /// <summary>
    /// Shared across all instances: maps a declaring type, or its generic definition, to the import
    /// attributes whose services must be assigned before InitializeAsync runs.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, ConcurrentBag<ImportBaseAttribute>> _autoInitializedLocations = new();
    /// <summary>
    /// 0 means not started, 1 means initializing, and 2 means initialized successfully; a failed
    /// initialization stays at 1.
    /// </summary>
    private volatile int _status;
    private volatile CancellationTokenSource? _initializationCancellationTokenSource;
    private readonly ILogger _logger;

    public event EventHandler? Initialized;

    protected internal void BeginInitialize(CancellationToken cancellationToken)
    {
        _logger.Trace?.Log("BeginInitialize started.");

        // Only the first caller moves the status from 0 to 1, so initialization runs at most once
        // however many callers race here.
        if (Interlocked.CompareExchange(ref _status, 1, 0) == 0)
        {
            _logger.Trace?.Log("Calling CallInitializeAsync.");

            // Deliberately not awaited; completion is observed through WhenInitializedAsync,
            // IsInitialized or the Initialized event.
            this.CallInitializeAsync(cancellationToken);
        }
        else
        {
            _logger.Trace?.Log("Not calling CallInitializeAsync.");
        }

        _logger.Trace?.Log("BeginInitialize finished.");
    }

    private async Task CallInitializeAsync(CancellationToken cancellationToken)
    {
        try
        {
            _logger.Trace?.Log("CallInitializeAsync started.");

            // Captured before any await, because a successful run clears the field once
            // InitializeAsync returns.
            var cancellationTokenSource = this._initializationCancellationTokenSource;

            using (DependencyInitializationDeadlockDetector.ExecutingMethod(this.GetType(), nameof(AssignServicesAsync)))
            {
                _logger.Trace?.Log("Calling AssignServicesAsync.");
                await this.AssignServicesAsync(this.GetType(), cancellationToken);
                _logger.Trace?.Log("AssignServicesAsync finished.");
            }

            using (DependencyInitializationDeadlockDetector.ExecutingMethod(this.GetType(), nameof(InitializeAsync)))
            {
                _logger.Trace?.Log("Calling InitializeAsync.");
                // Receives the disposal token rather than the caller's token, so only Dispose
                // stops InitializeAsync, while the caller's token stops service assignment.
                await this.InitializeAsync(cancellationTokenSource.Token);
                _logger.Trace?.Log("InitializeAsync finished.");
            }

            cancellationTokenSource.Dispose();
            this._initializationCancellationTokenSource = null;

            this._status = 2;
            // Only after this does IsInitialized report true, so a Dispose arriving earlier defers
            // Dispose(true) until this point or the failure path below.
            this._initializeTask.TrySetResult(true);
        }
        catch (Exception e)
        {
            var wrappedException = DependencyInitializationDeadlockDetector.CreateDetailedException(e);
            _logger.Error?.Log($"Error in CallInitializeAsync: {wrappedException}");
            this._initializeTask.TrySetException(wrappedException);
        }

        // Raised after both success and failure, so handlers must check IsInitialized or await
        // WhenInitializedAsync to tell them apart.
        _logger.Trace?.Log("Calling Initialized?.Invoke.");
        this.Initialized?.Invoke(this, EventArgs.Empty);
        _logger.Trace?.Log("CallInitializeAsync finished.");
    }

    private async ValueTask AssignServicesAsync(Type type, CancellationToken cancellationToken)
    {
        // Imports on a generic class are registered under its definition, so a constructed type
        // such as Foo<int> is looked up as Foo<>.
        var genericType = type.IsConstructedGenericType ? type.GetGenericTypeDefinition() : type;
        var tasks = new List<Task>();

        if (_autoInitializedLocations.TryGetValue(genericType, out var autoInitializedLocations))
        {
            foreach (var location in autoInitializedLocations)
            {
                _logger.Trace?.Log($"Assigning '{location.ContractType}' service to '{location.TargetLocation.DeclaringType.FullName}.{location.TargetLocation.Name}' property.");

                var task = location.AssignServiceAsync(this, cancellationToken);
                // Already completed assignments are not collected, which avoids a Task allocation
                // per synchronous import.
                if (!task.IsCompleted)
                {
                    tasks.Add(task.AsTask());
                }
            }
        }

        // Walks the base chain recursively so imports declared on ancestors are assigned too,
        // running concurrently with this level's imports.
        if (type.BaseType != null)
        {
            _logger.Trace?.Log("Calling AssignServicesAsync on base type.");
            var task = this.AssignServicesAsync(type.BaseType, cancellationToken);
            if (!task.IsCompleted)
            {
                tasks.Add(task.AsTask());
            }
        }

        await Task.WhenAll(tasks);
    }

    public void Dispose()
    {
        if (!this.IsInitialized)
        {
            this._initializationCancellationTokenSource?.Cancel();
            // If initialization never started, claim it so it cannot start later, and end the task.
            if (Interlocked.CompareExchange(ref _status, 1, 0) == 0)
            {
                this._initializeTask.TrySetCanceled();
            }
            // Cancels the running initialization, then runs Dispose(true) once it has finished or
            // failed, so disposal never overlaps InitializeAsync.
            _ = this._initializeTask.Task.ContinueWith(_ => this.Dispose(true), TaskScheduler.Default);
        }
        else
        {
            this.Dispose(true);
        }
    }

    /// <summary>
    /// Called once when the object is disposed.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
    }

    /// <summary>
    /// Override this method to initialize the object asynchronously. 
    /// </summary>
    /// <param name="cancellationToken">
    /// Cancellation token that is cancelled when the object is being disposed.
    /// </param>
    /// <remarks>
    /// It is important to pay attention to the value of the <see cref="CancellationToken"/>. If the caller disposes the 
    /// object before the initialization logic is finished, the token will be cancelled and the initialization should
    /// be stopped.
    /// </remarks>
    protected virtual Task InitializeAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Gets a <see cref="Task"/> that will be completed when this instance is fully initialized.
    /// </summary>
    /// <param name="cancellationToken">
    /// Cancellation token that will cancel the returned <see cref="Task"/> early.
    /// This will not affect the underlying task that represents initialization itself,
    /// only the returned task.
    /// </param>
    /// <returns>A <see cref="Task"/> that completes when initialization has completed.</returns>
    public Task WhenInitializedAsync(CancellationToken cancellationToken)
        => this._initializeTask.Task.WithCancellation(cancellationToken);

    /// <summary>
    /// Gets a value indicating whether the object has been fully initialized.
    /// </summary>
    public bool IsInitialized => this._initializeTask.Task.IsCompleted;

    internal static void AddAutoInitializeLocation(ImportBaseAttribute import)
    {
        // Tries a lookup first so the common case allocates no new bag.
        if (!_autoInitializedLocations.TryGetValue(import.TargetLocation.DeclaringType, out var locationsList))
        {
            locationsList = _autoInitializedLocations.GetOrAdd(import.TargetLocation.DeclaringType, new ConcurrentBag<ImportBaseAttribute>());
        }
        locationsList.Add(import);
    }

    /// <summary>
    /// What this service shares with the other services of the process.
    /// </summary>
    protected DependencyInjectionContext DependencyInjectionContext => DependencyInjectionContext.Default;

    /// <summary>
    /// Where the aspect weaver initializes the aspects of a class; a class may call it once its imported
    /// services are available.
    /// </summary>
    protected virtual void InitializeAspects()
    {
    }

    protected AsyncInitializedObject()
    {
        _initializeTask = new TaskCompletionSource<bool>();
        _initializationCancellationTokenSource = new CancellationTokenSource();

        var type = this.GetType();
        var name = type.Name;
        var currentType = type;
        // For nested types, builds a logger name such as Outer+Inner from the declaring chain.
        while (currentType.IsNested)
        {
            currentType = currentType.DeclaringType!;
            name = currentType.Name + "+" + name;
        }

        _logger = BackstageServiceFactory.ServiceProvider.GetLoggerFactory().GetLogger($"AsyncInitializedObject-{name}");
    }
}
