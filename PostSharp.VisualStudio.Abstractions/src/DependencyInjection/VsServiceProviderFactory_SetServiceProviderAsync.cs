using System;
using System.Runtime.CompilerServices;
using Task = System.Threading.Tasks.Task;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using PostSharp.Aspects;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

// ReSharper disable once CheckNamespace
namespace PostSharp.VisualStudio.Abstractions.DependencyInjection;

public sealed partial class VsServiceProviderFactory
{
    [Reference]
    public IComponentModel? ComponentModel {get;private set;}

    [Reference]
    public IAsyncServiceProvider? AsyncServiceProvider {get;private set;}

    [Reference]
    public IServiceProvider? SyncServiceProvider {get;private set;}

    /// <summary>
    /// Sets what service provider will be used in this module.
    /// </summary>
    /// <param name="asyncServiceProvider">Visual Studio Service Provider</param>
    /// <remarks>Please note that there are two service providers and they are cross-dependent. Set both before trying to use this class.</remarks>
    public static Task SetServiceProviderAsync(IAsyncServiceProvider asyncServiceProvider, IServiceProvider syncServiceProvider)
    {
        return _instance.SetServiceProviderCoreAsync(asyncServiceProvider, syncServiceProvider);
    }
    
    /// <summary>
    /// Assigns both providers before resolving the component model, so they are set even if that
    /// lookup fails.
    /// </summary>
    private async Task SetServiceProviderCoreAsync([Required] IAsyncServiceProvider asyncServiceProvider,
        [Required] IServiceProvider syncServiceProvider)
    {
        try
        {
            this.AsyncServiceProvider = asyncServiceProvider;
            this.SyncServiceProvider = syncServiceProvider;
            this.ComponentModel = await asyncServiceProvider.GetServiceSafelyAsync<SComponentModel, IComponentModel>();

            // TrySet is used because SignalError may already have completed the task, and a second
            // completion must not throw.
            this._initializeTaskCompletionSource.TrySetResult(this);
        }
        catch (Exception e)
        {
            // Waiting callers receive the raw failure, while the rethrow still reaches whoever
            // called SetServiceProviderAsync.
            this._initializeTaskCompletionSource.TrySetException(e);
            throw;
        }
    }
}
