using Metalama.Backstage.Diagnostics;
using Metalama.Backstage.Extensibility;
using Metalama.Framework.DesignTime.Contracts.EntryPoint;
using System;
using System.Linq;

namespace PostSharp.VisualStudio.Metalama.Utilities;

internal static class CompileTimeServiceProviderHelper
{
    /// <summary>
    /// Gets a service in a way compatible with run-time. That is to make sure that we get an object castable to the
    /// requested interface even if the interface is loaded by a different type loader.
    /// </summary>
    internal static T? GetServiceSafe<T>(this ICompilerServiceProvider serviceProvider)
        where T : class, ICompilerService
    {
        var requestedInterfaceType = typeof(T);

        // Only TypeLoadException is turned into a logged null; InvalidCastException and other
        // errors still reach the caller.
        try
        {
            var serviceInstance = serviceProvider.GetService(requestedInterfaceType);

            if (serviceInstance == null)
            {
                return null;
            }

            // Matching is by simple name only, so an interface loaded from another assembly can
            // still match; SingleOrDefault throws if the service implements two interfaces with
            // that name.
            var interfaceTypeInSpecifiedAssembly = serviceInstance.GetType().GetInterfaces()
                                                                  .SingleOrDefault(
                                                                      i => i.Name == requestedInterfaceType.Name);

            if (interfaceTypeInSpecifiedAssembly == null)
            {
                throw new InvalidCastException(
                    $"Cannot get an interface with the same name as '{requestedInterfaceType}' of '{requestedInterfaceType.Assembly.Location}' in '{serviceInstance.GetType()}' of '{serviceInstance.GetType().Assembly.Location}'.");
            }

            // A same-named interface is not enough; the cast below is attempted only when the
            // runtime treats both types as equivalent.
            if (!requestedInterfaceType.IsEquivalentTo(interfaceTypeInSpecifiedAssembly))
            {
                throw new InvalidCastException(
                    $"Cannot establish type equivalence between interfaces '{requestedInterfaceType}' of '{requestedInterfaceType.Assembly.Location}' and '{interfaceTypeInSpecifiedAssembly}' of '{interfaceTypeInSpecifiedAssembly.Assembly.Location}'.");
            }

            // Both checks passed, so the direct cast is expected to succeed across loaders.
            return (T)serviceInstance;
        }
#pragma warning disable CA1031 // Do not catch general exception types.
        catch (TypeLoadException e)
        {
            // This is now a common error and deserves to be worded friendlier, at least for now.
            TracingExtensions.GetLoggerFactory(BackstageServiceFactory.ServiceProvider).GetLogger("DesignTime").Error?.Log($"Cannot get service {requestedInterfaceType.Name}: {e.Message}");

            // Callers must treat null here the same as a service that is not registered.
            return null;
        }
#pragma warning restore CA1031 // Do not catch general exception types.
    }
}
