using System;
using Metalama.Backstage.Extensibility;
using Metalama.Framework.DesignTime.Rpc;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.Services.Rpc;

#pragma warning disable SA1402 // File may only contain a single type

namespace PostSharp.VisualStudio.Abstractions.Services.CodeLens;

/// <summary>
/// The main IDE service container (the object that implements <see cref="IServiceProvider"/>). This class
/// aggregates services implemented in Metalama and in this Vsx package.
/// </summary>
[Immutable]
internal sealed class VsxCodeLensServices : IServiceProvider
{
    /// <summary>
    /// Served for IRpcExceptionHandler requests; every other service type falls through to the
    /// Backstage service provider.
    /// </summary>
    private readonly IRpcExceptionHandler _rpcExceptionHandler;

    /// <summary>
    /// Gets the singleton instance of <see cref="VsxCodeLensServices"/>. There is no way to construct
    /// <see cref="VsxCodeLensServices"/> outside of this class.
    /// </summary>
    public static VsxCodeLensServices Instance { get; }

    /// <summary>
    /// Private so the static constructor's instance stays the only one.
    /// </summary>
    private VsxCodeLensServices()
    {
        this._rpcExceptionHandler = new VsxRpcExceptionHandler();
    }

    /// <summary>
    /// Returns the service that implements given interface.
    /// </summary>
    public object? GetService(Type serviceType)
    {
        object? service;

        switch (serviceType)
        {
            // Only an exact type match is served here; a request for a derived or wider interface
            // goes to the Backstage provider instead.
            case var _ when serviceType == typeof(IRpcExceptionHandler):
                service = this._rpcExceptionHandler;

                break;

            default:
                // May return null when Backstage has no service of that type, and that null is
                // passed on to the caller.
                service = BackstageServiceFactory.ServiceProvider.GetService(serviceType);

                break;
        }

        return service;
    }

    static VsxCodeLensServices()
    {
        Instance = new VsxCodeLensServices();
    }
}
#pragma warning restore SA1402
