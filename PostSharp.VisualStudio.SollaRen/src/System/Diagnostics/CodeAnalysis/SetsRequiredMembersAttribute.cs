using System;

namespace System.Diagnostics.CodeAnalysis
{
    /// <summary>
    /// Specifies that the constructor sets all required members of the current type.
    /// </summary>
    [AttributeUsage( AttributeTargets.Constructor,Inherited = false, AllowMultiple = false )]
    [ExcludeFromCodeCoverage]
    internal sealed class SetsRequiredMembersAttribute : Attribute { }
}
