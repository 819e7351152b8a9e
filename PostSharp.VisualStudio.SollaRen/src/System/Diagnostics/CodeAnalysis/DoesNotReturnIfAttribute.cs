using System;

namespace System.Diagnostics.CodeAnalysis
{
    /// <summary>
    /// Specifies that the method will not return if the associated Boolean parameter is passed the specified value.
    /// </summary>
    [AttributeUsage( AttributeTargets.Parameter, Inherited = false )]
    [ExcludeFromCodeCoverage]
    internal sealed class DoesNotReturnIfAttribute : Attribute
    {
        public bool ParameterValue { get; }

        /// <summary>
        /// Callers' flow analysis treats the method as not returning when the marked Boolean
        /// argument equals this value.
        /// </summary>
        public DoesNotReturnIfAttribute( bool parameterValue )
        {
            this.ParameterValue = parameterValue;
        }
    }
}
