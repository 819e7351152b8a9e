using System;

namespace System.Diagnostics.CodeAnalysis
{
    /// <summary>
    /// Specifies that a method that never returns.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method, Inherited = false )]
    [ExcludeFromCodeCoverage]
    internal sealed class DoesNotReturnAttribute : Attribute { }
}
