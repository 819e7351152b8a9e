using System;

namespace System.Diagnostics.CodeAnalysis
{
    /// <summary>
    /// Specifies that when a method returns <see cref="MaybeNullWhenAttribute.ReturnValue" />, the parameter may be <see langword="null" /> even if the corresponding type disallows it.
    /// </summary>
    [AttributeUsage( AttributeTargets.Parameter, Inherited = false )]
    [ExcludeFromCodeCoverage]
    internal sealed class MaybeNullWhenAttribute : Attribute
    {
        public bool ReturnValue { get; }

        /// <summary>
        /// Only when the method returns this value may the marked parameter be null afterwards;
        /// otherwise nullability follows its type.
        /// </summary>
        public MaybeNullWhenAttribute( bool returnValue )
        {
            this.ReturnValue = returnValue;
        }
    }
}
