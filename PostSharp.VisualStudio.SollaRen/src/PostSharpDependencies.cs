/*
 * Holds one shared descriptor for the "PostSharp" library at version 1.0, used to detect whether a
 * project references PostSharp.
 */
using System;
using PostSharp.VisualStudio.Abstractions.Services.Dependencies;

namespace PostSharp.VisualStudio.SollaRen;

internal static class PostSharpDependencies
{
    public static readonly DependencySpec PostSharpAnyVersion = new(
        "PostSharp", new Version( 1, 0 ), "b13fd38b8f9c99d7" );
}
