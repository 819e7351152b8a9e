using System.Diagnostics.CodeAnalysis;

namespace System.Runtime.CompilerServices;

/// <summary>
/// The compiler marks init-only setters with this type.
/// </summary>
[ExcludeFromCodeCoverage]
internal static class IsExternalInit { }
