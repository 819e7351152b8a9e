/*
 * Lists package specs, each made of a package id, a version and a compatibility set from
 * PostSharpPackageCompatibilities that describes which target frameworks the package supports.
 * Three ids appear twice with different versions: Patterns.Common at 4.1 and 5.0,
 * Patterns.Threading at 4.1 and 3.0, and Patterns.Model at 5.0 and 3.0. In each of these pairs,
 * both specs share the same compatibility set, so only the version tells them apart.
 */
using System;

namespace PostSharp.VisualStudio.SollaRen;

internal static class PostSharpPackages
{
    /// <summary>
    /// The core PostSharp package at version 3.0, and the only spec that uses CorePackage.
    /// </summary>
    public static readonly PostSharp.VisualStudio.Abstractions.Services.Dependencies.PackageSpec PostSharp30Package = new(
        "PostSharp", new Version( 3, 0 ),
        PostSharpPackageCompatibilities.CorePackage );

    public static readonly PostSharp.VisualStudio.Abstractions.Services.Dependencies.PackageSpec Common40Package = new(
        "PostSharp.Patterns.Common", new Version( 4, 1 ),
        PostSharpPackageCompatibilities.ModelPackage );

    public static readonly PostSharp.VisualStudio.Abstractions.Services.Dependencies.PackageSpec Common50Package = new(
        "PostSharp.Patterns.Common", new Version( 5, 0 ),
        PostSharpPackageCompatibilities.ModelPackage );

    /// <summary>
    /// Diagnostics has a compatibility set of its own and is not shared with any other spec here.
    /// </summary>
    public static readonly PostSharp.VisualStudio.Abstractions.Services.Dependencies.PackageSpec Diagnostics50Package = new(
        "PostSharp.Patterns.Diagnostics", new Version( 5, 0 ),
        PostSharpPackageCompatibilities.DiagnosticsPackage );

	public static readonly PostSharp.VisualStudio.Abstractions.Services.Dependencies.PackageSpec Threading40Package = new(
		"PostSharp.Patterns.Threading", new Version( 4, 1 ),
		PostSharpPackageCompatibilities.ThreadingPackage );

	/// <summary>
	/// Caching pairs with the set built from the 2.0-specific CoreApp and Standard entries.
	/// </summary>
	public static readonly PostSharp.VisualStudio.Abstractions.Services.Dependencies.PackageSpec Caching50Package = new(
		"PostSharp.Patterns.Caching", new Version( 5, 0 ),
		PostSharpPackageCompatibilities.CachingPackage );

	public static readonly PostSharp.VisualStudio.Abstractions.Services.Dependencies.PackageSpec Model50Package = new(
        "PostSharp.Patterns.Model", new Version( 5, 0 ),
        PostSharpPackageCompatibilities.ModelPackage );

	/// <summary>
	/// Xaml reuses the model compatibility set instead of having a set of its own.
	/// </summary>
	public static readonly PostSharp.VisualStudio.Abstractions.Services.Dependencies.PackageSpec Xaml50Package = new(
        "PostSharp.Patterns.Xaml", new Version( 5, 0 ),
        PostSharpPackageCompatibilities.ModelPackage );

	/// <summary>
	/// Uses the same id and compatibility set as Threading40Package and differs from it only by
	/// version 3.0.
	/// </summary>
	public static readonly PostSharp.VisualStudio.Abstractions.Services.Dependencies.PackageSpec Threading30Package = new(
		"PostSharp.Patterns.Threading", new Version( 3, 0 ),
	    PostSharpPackageCompatibilities.ThreadingPackage );

    /// <summary>
    /// Uses the same id as Model50Package and differs from it only by version 3.0.
    /// </summary>
    public static readonly PostSharp.VisualStudio.Abstractions.Services.Dependencies.PackageSpec Model30Package = new(
        "PostSharp.Patterns.Model", new Version( 3, 0 ),
        PostSharpPackageCompatibilities.ModelPackage );
}
