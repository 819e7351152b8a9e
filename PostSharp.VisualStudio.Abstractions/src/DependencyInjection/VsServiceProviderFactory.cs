/*
 * Holds the single shared factory instance and the completion source that every waiter on
 * initialization observes.
 */
using System.Threading.Tasks;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using Task = System.Threading.Tasks.Task;

namespace PostSharp.VisualStudio.Abstractions.DependencyInjection;

[PostSharp.Patterns.Threading.Synchronized]
public sealed partial class VsServiceProviderFactory
{
    private static readonly VsServiceProviderFactory _instance;

    /// <summary>
    /// Completed at most once, since later TrySet calls leave the first outcome in place.
    /// </summary>
    [Reference]
    private readonly TaskCompletionSource<VsServiceProviderFactory> _initializeTaskCompletionSource = new TaskCompletionSource<VsServiceProviderFactory>();
}
