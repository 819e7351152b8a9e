// Compiler attributes that .NET Framework 4.8 lacks, declared for this assembly.
namespace System.Diagnostics.CodeAnalysis
{
    [AttributeUsage( AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Property )]
    internal sealed class AllowNullAttribute : Attribute
    {
    }
}
