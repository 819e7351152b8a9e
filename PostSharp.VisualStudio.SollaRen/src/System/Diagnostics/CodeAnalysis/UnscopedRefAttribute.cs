using System;

namespace System.Diagnostics.CodeAnalysis
{
    /// <summary>
    /// Indicates that a managed by-ref/pointer struct that would normally be scoped to the current method is not.    
    /// </summary>
    [AttributeUsage( AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Parameter, Inherited = false, AllowMultiple = false )]
    [ExcludeFromCodeCoverage]
    internal sealed class UnscopedRefAttribute : Attribute { }
}
