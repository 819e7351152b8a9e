/*
 * Lets callers await the shared factory: the task yields it once setup succeeds, and faults when
 * setup or a signalled error fails it.
 */
using System.Runtime.CompilerServices;
using System.Threading;
using Task = System.Threading.Tasks.Task;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using PostSharp.Aspects;
using PostSharp.Patterns.Threading;

// ReSharper disable once CheckNamespace
namespace PostSharp.VisualStudio.Abstractions.DependencyInjection;

public partial class VsServiceProviderFactory
{
    public static Task<VsServiceProviderFactory> GetInitializedProviderAsync(CancellationToken cancellationToken = default) =>
        _instance.GetInitializedServiceProviderCoreAsync(cancellationToken);

    /// <summary>
    /// Cancelling the token ends only this caller's wait, leaving the shared task untouched.
    /// </summary>
    private Task<VsServiceProviderFactory> GetInitializedServiceProviderCoreAsync(CancellationToken cancellationToken)
        => this._initializeTaskCompletionSource.Task.WithCancellation(cancellationToken);
}
