// The records of the tests need this compiler type, which .NET Framework 4.8 lacks.
namespace System.Runtime.CompilerServices
{
    internal static class IsExternalInit
    {
    }
}
