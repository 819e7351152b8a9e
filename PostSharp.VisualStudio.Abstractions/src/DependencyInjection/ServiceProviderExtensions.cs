using System;
using System.Threading.Tasks;

using Microsoft.VisualStudio.Shell;

using PostSharp.Patterns.Contracts;

namespace PostSharp.VisualStudio.Abstractions.DependencyInjection
{
  /// <summary>
  /// Provides extension methods for retrieving services.
  /// </summary>
  public static class ServiceProviderExtensions
  {
    /// <summary>
    /// Gets the specific service from the <see cref="IAsyncServiceProvider"/>.
    /// </summary>
    /// <typeparam name="TSourceService">The service to look up.</typeparam>
    /// <typeparam name="TTargetService">The service to cast to.
    /// <para>
    /// The returned service will be an instance which can be cast to this type.
    /// </para>
    /// </typeparam>
    /// <param name="serviceProvider">Service provider.</param>
    /// <returns>The requested service if it was found.</returns>
    /// <exception cref="InvalidOperationException">
    /// An instance of <typeparamref name="TSourceService"/> could not be found.
    /// </exception>
    /// <remarks>
    /// Unlike <see cref="IAsyncServiceProvider.GetServiceAsync"/>, this method returns the result in the specified
    /// <typeparamref name="TTargetService"/> type. Normally, another step is needed to cast the service returned to the proper type.
    /// This extension method does that automatically.
    /// Depending on which version is loaded, this might be either <c>IAsyncServiceProvider2.GetServiceAsync&lt;T,S&gt; </c>,
    /// or an identical extension method taking an <c>IServiceContainer</c>.
    /// </remarks>
    public static async Task<TTargetService> GetServiceSafelyAsync<TSourceService, TTargetService>(
      [Required]
      this IAsyncServiceProvider serviceProvider )
    {
      // TSourceService is only the lookup key; the returned object may be any type and is
      // validated against TTargetService separately.
      return CheckAndCastService<TSourceService, TTargetService>( await serviceProvider.GetServiceAsync( typeof( TSourceService ) ) );
    }

    /// <summary>
    /// Both failure cases throw InvalidOperationException, so callers cannot tell them apart by
    /// type, only by message.
    /// </summary>
    private static TTargetService CheckAndCastService<TSourceService, TTargetService>( object serviceObject )
    {
      // Null means the provider has no service registered under typeof(TSourceService).
      if ( serviceObject == null )
      {
        throw new InvalidOperationException(
          string.Format( "\"{0}\" service was not found.", typeof(TSourceService) ) );
      }

      // Pattern match fails for null and for incompatible types; null was already excluded, so
      // reaching the throw means a real type mismatch, e.g. asking for SVsShell but wanting an
      // interface the returned object does not implement.
      if ( !( serviceObject is TTargetService serviceTarget ) )
      {
        // The message lists the actual runtime type, the wanted type and the lookup key, in that
        // order.
        throw new InvalidOperationException(
          string.Format(
            "Got \"{0}\" service instead of \"{1}\" service when asking for \"{2}\" service.",
            serviceObject.GetType(), typeof(TTargetService), typeof(TSourceService) ) );
      }

      return serviceTarget;
    }
  }
}
