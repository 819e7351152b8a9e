/*
 * Reports whether a Roslyn project references a library. It checks whether any metadata
 * reference's display text ends with a backslash plus the library's assembly file name, ignoring
 * case.
 */
using System;
using System.Linq;
using Microsoft.CodeAnalysis;
using PostSharp.VisualStudio.Abstractions.Services.Dependencies;

namespace PostSharp.VisualStudio.Abstractions.Utils
{
    // ReSharper disable once InconsistentNaming
    public static class RoslynProjectExtensions
    {
        public static bool IsLibraryReferenced(this Project project, DependencySpec library)
        {
            return project.MetadataReferences.Any(r => r.Display.EndsWith($@"\{library.AssemblyFileName}", StringComparison.OrdinalIgnoreCase));
        }
    }
}
