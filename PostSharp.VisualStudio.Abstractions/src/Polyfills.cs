// Compiler attributes that .NET Framework 4.8 lacks, declared for this assembly.
namespace System.Runtime.CompilerServices
{
    internal static class IsExternalInit
    {
    }
}

namespace System.Diagnostics.CodeAnalysis
{
    [AttributeUsage( AttributeTargets.Parameter )]
    internal sealed class NotNullWhenAttribute : Attribute
    {
        public NotNullWhenAttribute( bool returnValue ) => this.ReturnValue = returnValue;

        public bool ReturnValue { get; }
    }
}
