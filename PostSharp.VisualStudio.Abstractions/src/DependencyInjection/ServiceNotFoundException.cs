using System;
using System.Runtime.Serialization;

using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Abstractions.DependencyInjection
{
  /// <summary>
  /// Thrown when <see cref="OwnServiceProvider"/> fails to locate a service.
  /// </summary>
  [Serializable]
  [Immutable]
  public class ServiceNotFoundException : Exception
  {
    /// <summary>
    /// Used internally by serializer.
    /// </summary>
    /// <param name="info">Serialization info.</param>
    /// <param name="context">Serialization context.</param>
    public ServiceNotFoundException( string message ) : base( message ) { }

    protected ServiceNotFoundException( SerializationInfo info, StreamingContext context ) : base( info, context ) { }
  }
}
