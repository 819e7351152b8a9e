/*
 * Internal copy of the compiler-recognized attribute that marks a method as a module initializer.
 */
using System.Diagnostics.CodeAnalysis;

namespace System.Runtime.CompilerServices;

[AttributeUsage( AttributeTargets.Method, Inherited = false )]
[ExcludeFromCodeCoverage]
internal sealed class ModuleInitializerAttribute : Attribute { }
