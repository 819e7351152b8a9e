/*
 * Checks how licence keys are found for a project from configuration files on disk, and that
 * SollaRenLicensing without a user licence licenses no project. CreateProject writes a fresh
 * temporary folder tree and returns an ad hoc Roslyn project whose file path points into it.
 * PostSharpConfigFile.GetInstances can then start from that project and read each folder above it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using PostSharp.VisualStudio.SollaRen.Facade;
using PostSharp.VisualStudio.SollaRen.Services;
using Xunit;

namespace PostSharp.VisualStudio.Tests.SollaRen;

public class ConfigurationTests
{
    /// <summary>
    /// string.Format puts the License value in place of {0}; doubled quotes are the verbatim-string
    /// escape for one quote.
    /// </summary>
    private const string _configuration = @"<Project xmlns=""http://schemas.postsharp.org/1.0/configuration""><License Value=""{0}"" /></Project>";

    /// <summary>A project in src/App with its .psproj, below a folder that has a postsharp.config and one whose config is no XML.</summary>
    private static Project CreateProject()
    {
        // A new GUID-named folder on each call keeps tests and repeated runs from reading each
        // other's files.
        var root = Directory.CreateDirectory( Path.Combine( Path.GetTempPath(), Guid.NewGuid().ToString() ) ).FullName;
        var projectDirectory = Directory.CreateDirectory( Path.Combine( root, "src", "App" ) ).FullName;
        // Two keys in one value separated by a semicolon, expected back as two separate licences.
        File.WriteAllText( Path.Combine( projectDirectory, "App.psproj" ), string.Format( _configuration, "first-key;second-key" ) );
        // The src folder's config is not XML; it is still listed as a file but yields no licences.
        File.WriteAllText( Path.Combine( root, "src", "postsharp.config" ), "not xml" );
        File.WriteAllText( Path.Combine( root, "postsharp.config" ), string.Format( _configuration, "solution-key" ) );

        var workspace = new AdhocWorkspace();

        return workspace.AddProject( ProjectInfo.Create( ProjectId.CreateNewId(), VersionStamp.Default, "App", "App", LanguageNames.CSharp, Path.Combine( projectDirectory, "App.csproj" ) ) );
    }

    [Fact]
    public void TheLicencesOfAProjectAreReadFromItsPsprojThenFromEachFolderUpTheTree()
    {
        // Expected order: the .psproj beside the project, then the src folder's config, then the
        // root's.
        var files = PostSharpConfigFile.GetInstances( CreateProject() ).ToList();

        Assert.Equal( new[] { "App.psproj", "postsharp.config", "postsharp.config" }, files.Select( f => Path.GetFileName( f.FileName ) ) );
        Assert.Equal( new[] { "first-key", "second-key" }, files[0].GetLicenses() );
        Assert.Empty( files[1].GetLicenses() );
        Assert.Equal( new[] { "solution-key" }, files[2].GetLicenses() );
    }

    [Fact]
    public async Task WithoutAUserLicenceAProjectIsNotLicensedByItsKeysNorWithoutItsLicenceProperty()
    {
        TestSupport.StartBackstage();
        var licensing = new SollaRenLicensing();
        licensing.BeginInitialize( CancellationToken.None );
        await licensing.WhenInitializedAsync( CancellationToken.None );
        var project = CreateProject();

        Assert.False( licensing.HasUserLicense );
        // While HasUserLicense is false, neither a key returned by the callback nor a null one
        // licenses the project.
        Assert.False( await licensing.IsProjectLicensedAsync( project, _ => new ValueTask<string?>( "a-key" ) ) );
        Assert.False( await licensing.IsProjectLicensedAsync( project, _ => new ValueTask<string?>( (string?) null ) ) );
    }
}
