using System;

namespace System.Diagnostics.CodeAnalysis
{
    /// <summary>
    /// Specifies that when a method returns <see cref="NotNullWhenAttribute.ReturnValue" />, the parameter will not be <see langword="null" /> even if the corresponding type allows it.
    /// </summary>
    [AttributeUsage( AttributeTargets.Parameter, Inherited = false )]
    [ExcludeFromCodeCoverage]
    internal sealed class NotNullWhenAttribute : Attribute
    {
        public bool ReturnValue { get; }

        /// <summary>
        /// Only when the method returns this value is the marked parameter guaranteed non-null; the
        /// other return value promises nothing.
        /// </summary>
        public NotNullWhenAttribute( bool returnValue )
        {
            this.ReturnValue = returnValue;
        }
    }
}
