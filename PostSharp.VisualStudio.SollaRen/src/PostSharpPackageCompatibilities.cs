/*
 * Builds one PackageCompatibilitySet per package family: core, model, caching, diagnostics and
 * threading. Each set combines .NET Framework, .NET Core App and .NET Standard entries taken from
 * LibraryCompatibilitySet. PostSharpPackages pairs these sets with package ids and versions.
 */
using PostSharp.VisualStudio.Abstractions.Services.Dependencies;

namespace PostSharp.VisualStudio.SollaRen;

internal static class PostSharpPackageCompatibilities
{
    public static readonly PackageCompatibilitySet CorePackage = new(
        LibraryCompatibilitySet.CoreLibraryNetFramework,
        LibraryCompatibilitySet.CoreLibraryNetCoreApp,
        LibraryCompatibilitySet.CoreLibraryNetStandard );

    /// <summary>
    /// Shared by the Common, Model and Xaml package specs in PostSharpPackages.
    /// </summary>
    public static readonly PackageCompatibilitySet ModelPackage = new(
        LibraryCompatibilitySet.ModelLibraryNetFramework,
        LibraryCompatibilitySet.ModelLibraryNetCoreApp,
        LibraryCompatibilitySet.ModelLibraryNetStandard );

    /// <summary>
    /// Unlike the other sets, caching uses the CoreApp20 and NetStandard20 entries instead of the
    /// unversioned CoreApp and Standard ones.
    /// </summary>
    public static readonly PackageCompatibilitySet CachingPackage = new(
        LibraryCompatibilitySet.CachingLibraryNetFramework,
        LibraryCompatibilitySet.CachingLibraryNetCoreApp20,
        LibraryCompatibilitySet.CachingLibraryNetStandard20 );

    public static readonly PackageCompatibilitySet DiagnosticsPackage = new(
        LibraryCompatibilitySet.DiagnosticsLibraryNetFramework,
        LibraryCompatibilitySet.DiagnosticsLibraryNetCoreApp,
        LibraryCompatibilitySet.DiagnosticsLibraryNetStandard );

    /// <summary>
    /// Threading is the only set built from four entries, with separate NetFramework40 and
    /// NetFramework45 entries.
    /// </summary>
    public static readonly PackageCompatibilitySet ThreadingPackage = new(
        LibraryCompatibilitySet.ThreadingLibraryNetFramework40,
        LibraryCompatibilitySet.ThreadingLibraryNetFramework45,
        LibraryCompatibilitySet.ThreadingLibraryNetCoreApp,
        LibraryCompatibilitySet.ThreadingLibraryNetStandard );
}
