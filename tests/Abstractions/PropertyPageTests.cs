/*
 * Checks that setting a property for every configuration gives an explicit value to a
 * configuration that had none. The test builds an in-memory MSBuild project whose only property,
 * Level = x, sits in a group conditioned on Debug|AnyCPU. It fills the private fields of a
 * PropertyStorage through reflection, as a page opened on Debug and Release would have them. It
 * then calls the private SetProperty with x and expects a Release-conditioned property beside the
 * Debug one.
 */
using System.Linq;
using System.Reflection;
using Microsoft.Build.Construction;
using Microsoft.Build.Evaluation;
using ProjectProperty = PostSharp.VisualStudio.Abstractions.View.PropertyPages.ProjectProperty;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Collections;
using PostSharp.VisualStudio.Abstractions.View.PropertyPages;
using Xunit;

namespace PostSharp.VisualStudio.Tests.Abstractions;

public class PropertyPageTests
{
    [Fact]
    public void AValueSetForEveryConfigurationReachesTheOneThatHadNoExplicitValue()
    {
        TestSupport.LocateMSBuild();
        var xml = ProjectRootElement.Create();
        var debug = xml.AddPropertyGroup();
        debug.Condition = "'$(Configuration)|$(Platform)'=='Debug|AnyCPU'";
        debug.AddProperty( "Level", "x" );
        // A fresh ProjectCollection keeps this project out of the global collection that other
        // tests could load into.
        var project = new Project( xml, null, null, new ProjectCollection() );

        // The storage of a page opened on both configurations, as CreateAsync fills it from the IDE's configuration objects.
        var storage = new PropertyStorage();
        var fields = typeof(PropertyStorage);
        fields.GetField( "_buildStorage", BindingFlags.Instance | BindingFlags.NonPublic )!
            .SetValue( storage, new TestSupport.IdeServices.Interface( typeof(IVsBuildPropertyStorage) ).GetTransparentProxy() );
        // Only the keys matter here: both configuration objects are null, so the test would fail
        // if SetProperty dereferenced them on this path.
        fields.GetField( "_configurations", BindingFlags.Instance | BindingFlags.NonPublic )!
            .SetValue( storage, new AdvisableDictionary<string, IVsCfg> { ["Debug|AnyCPU"] = null!, ["Release|AnyCPU"] = null! } );

        fields.GetMethod( "SetProperty", BindingFlags.Instance | BindingFlags.NonPublic )!
            .Invoke( storage, new object[] { project, new ProjectProperty( "Level", ProjectPropertyStorage.ProjectFile ), "x" } );

        // Debug keeps its single x and gains no duplicate, while Release, which had no value, gets
        // a new conditioned group holding x after the Debug one.
        Assert.Equal(
            new[] { ("'$(Configuration)|$(Platform)'=='Debug|AnyCPU'", "x"), ("'$(Configuration)|$(Platform)'=='Release|AnyCPU'", "x") },
            xml.Properties.Select( p => (p.Parent.Condition, p.Value) ) );
    }
}
