/*
 * Exports the Metalama service repository through MEF and starts loading the Metalama package each
 * time an instance is created.
 */
using System.ComponentModel.Composition;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;

namespace PostSharp.VisualStudio.Metalama.DependencyInjection;

#pragma warning disable VSTHRD010

[Export( typeof(IOwnServiceRepository) )]
public class MetalamaOwnServiceRepository : OwnServiceRepository
{
    /// <summary>
    /// This runs once, before the first instance is created, so the module is initialized before
    /// any constructor starts loading the package.
    /// </summary>
    static MetalamaOwnServiceRepository()
    {
        // Ensure that assemblies are loaded.
        MetalamaModule.EnsureInitialized();
    }

    public MetalamaOwnServiceRepository()
    {
        this.StartLoadPackageAsync( VSCommandTable.MetalamaPackage.Guid );
    }
}
