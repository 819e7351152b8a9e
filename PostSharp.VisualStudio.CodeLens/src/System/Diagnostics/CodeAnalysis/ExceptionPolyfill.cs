#pragma warning disable

using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

#if !NET7_0_OR_GREATER
namespace System.Diagnostics.CodeAnalysis
{
    /// <summary>Specifies that an output will not be null even if the corresponding type allows it.</summary>
    [AttributeUsage( AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, Inherited = false )]
    [ExcludeFromCodeCoverage]
    internal sealed class AllowNullAttribute : Attribute
    {
        /// <summary>Initializes the attribute.</summary>
        public AllowNullAttribute() { }
    }

    /// <summary>
    ///     Specifies that when a method returns <see cref="ReturnValue" />, the parameter may be null even if the
    ///     corresponding type disallows it.
    /// </summary>
    [AttributeUsage( AttributeTargets.Parameter, Inherited = false )]
    [ExcludeFromCodeCoverage]
    internal sealed class MaybeNullWhenAttribute : Attribute
    {
        /// <summary>
        ///     Initializes the attribute with the specified return value condition.
        /// </summary>
        /// <param name="returnValue">The return value condition.</param>
        public MaybeNullWhenAttribute( bool returnValue )
        {
            this.ReturnValue = returnValue;
        }

        /// <summary>Gets the return value condition.</summary>
        public bool ReturnValue { get; }
    }

    /// <summary>
    ///     Specifies that when a method returns <see cref="ReturnValue" />, the parameter will not be null even if the
    ///     corresponding type allows it.
    /// </summary>
    [AttributeUsage( AttributeTargets.Parameter, Inherited = false )]
    [ExcludeFromCodeCoverage]
    internal sealed class NotNullWhenAttribute : Attribute
    {
        /// <summary>
        ///     Initializes the attribute with the specified return value condition.
        /// </summary>
        /// <param name="returnValue">The return value condition.</param>
        public NotNullWhenAttribute( bool returnValue )
        {
            this.ReturnValue = returnValue;
        }

        /// <summary>Gets the return value condition.</summary>
        public bool ReturnValue { get; }
    }

    /// <summary>
    ///     Specifies that this constructor sets all required members for the current type, and callers
    ///     do not need to set any required members themselves.
    /// </summary>
    [AttributeUsage( AttributeTargets.Constructor, AllowMultiple = false, Inherited = false )]
    [ExcludeFromCodeCoverage]
    internal sealed class SetsRequiredMembersAttribute : Attribute;

    /// <summary>
    ///     Indicates that the specified method will definitely not return normally, regardless of the inputs that are passed
    ///     to it.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method, Inherited = false )]
    [ExcludeFromCodeCoverage]
    internal sealed class DoesNotReturnAttribute : Attribute;
}
#endif

#if !NET6_0_OR_GREATER
namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Indicates that compiler support for a particular feature is required for the location where this attribute is applied.
    /// </summary>
    [AttributeUsage( AttributeTargets.Parameter, Inherited = false )]
    [EditorBrowsable( EditorBrowsableState.Never )]
    [ExcludeFromCodeCoverage]
    sealed class RequiresLocationAttribute : Attribute
    {
        public RequiresLocationAttribute()
        {
        }
    }
    
    /// <summary>Encapsulates a method that is used to initialize a module.</summary>
    /// <remarks>
    /// This attribute can be placed on a method of any accessibility (public, private, etc.), but it must be static and parameterless, and its return type must be void.
    /// It must also not be generic or be contained in a generic type, and it must be defined in a type that is itself the module initializer.
    /// </remarks>
    [AttributeUsage( AttributeTargets.Method, Inherited = false )]
    [ExcludeFromCodeCoverage]
    sealed class ModuleInitializerAttribute : Attribute
    {
        /// <summary>Initializes the attribute.</summary>
        public ModuleInitializerAttribute()
        {
        }
    }
}
#endif

#if !NET11_0_OR_GREATER
namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Indicates that an argument to a method that has a string param should be the string representation of the expression
    /// passed to the specified parameter for that argument.
    /// </summary>
    [AttributeUsage( AttributeTargets.Parameter, AllowMultiple = false, Inherited = false )]
    [ExcludeFromCodeCoverage]
    internal sealed class CallerArgumentExpressionAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CallerArgumentExpressionAttribute" /> class.
        /// </summary>
        /// <param name="parameterName">The name of the parameter to capture the expression of.</param>
        public CallerArgumentExpressionAttribute(string parameterName)
        {
            ParameterName = parameterName;
        }

        /// <summary>
        /// Gets the name of the parameter to capture the expression of.
        /// </summary>
        public string ParameterName { get; }
    }

    /// <summary>
    /// Marks a type as a custom interpolated string handler.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false, Inherited = false )]
    [ExcludeFromCodeCoverage]
    internal sealed class InterpolatedStringHandlerAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InterpolatedStringHandlerAttribute" /> class.
        /// </summary>
        public InterpolatedStringHandlerAttribute()
        {
        }
    }
}
#endif

#pragma warning restore
