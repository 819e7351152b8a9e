/*
 * Provides a Roslyn Project extension that reports whether the project references the library
 * described by PostSharpAnyVersion.
 */
using Microsoft.CodeAnalysis;
using PostSharp.VisualStudio.Abstractions.Utils;

namespace PostSharp.VisualStudio.SollaRen;

internal static class PostSharpReferenceHelper
{
    public static bool IsPostSharpReferenced( this Project project )
        => project.IsLibraryReferenced( PostSharpDependencies.PostSharpAnyVersion );
}
