using System;
using System.Runtime.CompilerServices;
using PostSharp.Patterns.Threading;

// ReSharper disable once CheckNamespace
namespace PostSharp.VisualStudio.Abstractions.DependencyInjection;

public partial class VsServiceProviderFactory
{
    /// <summary>
    /// Signal failure in initializing VS services due to unexpected error.
    /// </summary>
    public static void SignalError(Exception cause)
    {
        _instance.SignalErrorImpl(cause);
    }

    private void SignalErrorImpl(Exception cause)
    {
        // Has no effect once setup has already succeeded or failed; the first completion wins.
        this._initializeTaskCompletionSource.TrySetException(new InitializationFailedException(cause));
    }
}
