using System.Diagnostics.CodeAnalysis;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Allows capturing of the expressions passed to a method.
    /// </summary>
    [AttributeUsage( AttributeTargets.Parameter, AllowMultiple = false, Inherited = false )]
    [ExcludeFromCodeCoverage]
    internal sealed class CallerArgumentExpressionAttribute : Attribute
    {
        /// <summary>
        /// The compiler fills the string parameter marked with this attribute with the source text
        /// of the argument passed to the parameter named here.
        /// </summary>
        public CallerArgumentExpressionAttribute( string parameterName )
        {
            this.ParameterName = parameterName;
        }

        /// <summary>
        /// Gets the target parameter name.
        /// </summary>
        public string ParameterName { get; }
    }
}
