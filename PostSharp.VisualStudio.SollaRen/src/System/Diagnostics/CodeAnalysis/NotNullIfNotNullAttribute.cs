using System;

namespace System.Diagnostics.CodeAnalysis
{
    /// <summary>
    /// Specifies that the output will be non-<see langword="null" /> if the named parameter is non-<see langword="null" />.
    /// </summary>
    [AttributeUsage( AttributeTargets.Property | AttributeTargets.Parameter | AttributeTargets.ReturnValue, AllowMultiple = true, Inherited = false )]
    [ExcludeFromCodeCoverage]
    internal sealed class NotNullIfNotNullAttribute : Attribute
    {
        public string ParameterName { get; }

        /// <summary>
        /// The name must match a parameter of the same member; multiple uses are allowed, and any
        /// listed non-null argument implies non-null output.
        /// </summary>
        public NotNullIfNotNullAttribute( string parameterName )
        {
            this.ParameterName = parameterName;
        }
    }
}
