using System;

namespace System.Diagnostics.CodeAnalysis
{
    /// <summary>
    /// Specifies that an output may be <see langword="null" /> even if the corresponding type disallows it.
    /// </summary>
    [AttributeUsage( AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.ReturnValue, Inherited = false)]
    [ExcludeFromCodeCoverage]
    internal sealed class MaybeNullAttribute : Attribute { }
}
