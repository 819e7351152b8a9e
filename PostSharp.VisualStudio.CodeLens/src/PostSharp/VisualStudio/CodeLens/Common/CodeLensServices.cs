/*
 * Serves the services of the CodeLens process from one shared instance: a request for
 * IRpcExceptionHandler gets a handler that passes exceptions to CodeLensExceptionHandler, and any
 * other type is looked up in the backstage service provider.
 */
using System;
using Metalama.Backstage.Diagnostics;
using Metalama.Backstage.Extensibility;
using Metalama.Framework.DesignTime.Rpc;

namespace PostSharp.VisualStudio.CodeLens.Common;

/// <summary>
/// The services of the CodeLens process: its RPC exception handler, and the backstage services.
/// </summary>
public sealed class CodeLensServices : IServiceProvider
{
    public static CodeLensServices Instance { get; } = new();

    private readonly IRpcExceptionHandler _rpcExceptionHandler = new RpcExceptionHandler();

    /// <summary>
    /// The private constructor keeps Instance the only object.
    /// </summary>
    private CodeLensServices() { }

    public object? GetService( Type serviceType )
        => serviceType == typeof(IRpcExceptionHandler) ? this._rpcExceptionHandler : BackstageServiceFactory.ServiceProvider.GetService( serviceType );

    private sealed class RpcExceptionHandler : IRpcExceptionHandler
    {
        public void OnException( Exception e, ILogger logger ) => CodeLensExceptionHandler.OnException( e, logger );
    }
}
