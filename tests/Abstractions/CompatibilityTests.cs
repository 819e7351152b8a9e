/*
 * Checks target-framework rules and package detection: parsing a moniker and testing it against
 * library compatibility sets, comparing versions and profiles, rejecting malformed monikers,
 * splitting a TargetFrameworks value, and finding a DependencySpec among a Roslyn project's
 * references.
 */
using System;
using System.Linq;
using Microsoft.CodeAnalysis;
using PostSharp.VisualStudio.Abstractions.Services.Dependencies;
using PostSharp.VisualStudio.Abstractions.Services.TargetFrameworks;
using PostSharp.VisualStudio.Abstractions.Utils;
using Xunit;

namespace PostSharp.VisualStudio.Tests.Abstractions;

public class CompatibilityTests
{
    [Fact]
    public void ProjectTargetIsCheckedAgainstTheFrameworksALibraryIsBuiltFor()
    {
        // ParseMoniker yields a sequence, and Single also asserts that this one-framework string
        // produces exactly one moniker.
        var target = FrameworkVersionUtils.ParseMoniker( ".NETFramework,Version=v4.7.2" ).Single();

        Assert.Equal( ".NETFramework", target.Identifier );
        Assert.Equal( new Version( 4, 7, 2 ), target.Version );
        Assert.True( LibraryCompatibilitySet.CoreLibraryNetFramework.IsCompatibleWith( target ) );
        Assert.True( LibraryCompatibilitySet.CachingLibraryNetFramework.IsCompatibleWith( target ) );
        Assert.False( LibraryCompatibilitySet.CoreLibraryNetCoreApp.IsCompatibleWith( target ) );
        Assert.False( LibraryCompatibilitySet.None.IsCompatibleWith( target ) );
    }

    [Fact]
    public void VersionAndProfileRulesDecideCompatibility()
    {
        var net40 = new FrameworkMoniker( ".NETFramework,Version=v4.0" );
        // The identifier here is in lower case and the profile is Client, so the checks below
        // expect both to be compared without regard to case.
        var net40Client = new FrameworkMoniker( ".netframework,Version=v4.0,Profile=Client" );

        // A library may not be newer than its consumer.
        Assert.False( FrameworkMoniker.NetFramework45.IsCompatibleWith( net40 ) );

        // A '*' profile is a prefix that every profile matches; an empty one needs an empty profile.
        Assert.True( FrameworkMoniker.NetFramework40.IsCompatibleWith( net40Client ) );
        Assert.False( new FrameworkMoniker( ".NETFramework", new Version( 4, 0 ) ).IsCompatibleWith( net40Client ) );
        Assert.True( new FrameworkMoniker( ".NETFramework", new Version( 4, 0 ), "client" ).IsCompatibleWith( net40Client ) );
    }

    [Theory]
    [InlineData( ".NETFramework" )]
    [InlineData( ".NETFramework,Version=" )]
    [InlineData( ".NETFramework,Version=v4" )]
    public void MalformedMonikersAreRejectedWithTheCause( string moniker )
    {
        // The three inputs have no version key, an empty version and a one-part version; each must
        // fail with the input named in the message and the cause kept as the inner exception.
        var e = Assert.Throws<InvalidOperationException>( () => new FrameworkMoniker( moniker ) );

        Assert.Contains( moniker, e.Message );
        Assert.NotNull( e.InnerException );
    }

    [Fact]
    public void TargetFrameworksPropertyIsSplitIntoMonikers()
    {
        // Empty and whitespace-only entries are dropped, as the trailing separator and the lone
        // space show, and null gives an empty result.
        Assert.Equal( new[] { "net45", "netstandard2.0" }, FrameworkVersionUtils.SplitTargetFrameworksProperty( "net45; ;netstandard2.0;" ) );
        Assert.Empty( FrameworkVersionUtils.SplitTargetFrameworksProperty( null ) );
        Assert.Equal( "net451", FrameworkVersionUtils.GetDotNetFrameworkMonikerFromVersion( "v4.5.1" ) );
    }

    [Fact]
    public void APackageIsReferencedWhenAProjectReferencesItsAssemblyFile()
    {
        var spec = new DependencySpec( "PostSharp", new Version( 1, 0 ), "b13fd38b8f9c99d7" );

        Assert.Equal( "PostSharp.dll", spec.AssemblyFileName );
        Assert.Equal( "PostSharp, PublicKeyToken=b13fd38b8f9c99d7, MinVersion=1.0", spec.ToString() );
        Assert.Equal( "Lib", new DependencySpec( "Lib", null! ).ToString() );

        using var workspace = new AdhocWorkspace();
        var project = workspace.AddProject( "P", LanguageNames.CSharp );

        Assert.False( project.IsLibraryReferenced( spec ) );
        // Projects are immutable, so this line and the next each see only their own single
        // reference; an upper-case file name in another folder must still match.
        Assert.True( project.AddMetadataReference( Reference( @"C:\packages\postsharp\lib\POSTSHARP.DLL" ) ).IsLibraryReferenced( spec ) );
        Assert.False( project.AddMetadataReference( Reference( @"C:\packages\lib\NotPostSharp.dll" ) ).IsLibraryReferenced( spec ) );
    }

    /// <summary>
    /// The image is the real assembly that defines DependencySpec, while filePath sets the path the
    /// reference reports, so no file needs to exist at that path.
    /// </summary>
    private static MetadataReference Reference( string path )
        => MetadataReference.CreateFromImage( System.IO.File.ReadAllBytes( typeof(DependencySpec).Assembly.Location ), filePath: path );
}
