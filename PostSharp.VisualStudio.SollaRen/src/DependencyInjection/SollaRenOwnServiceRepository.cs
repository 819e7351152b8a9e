/*
 * Exported through MEF as the IOwnServiceRepository. It makes sure the module is initialized once
 * per type and starts loading the package whenever an instance is created.
 */
using Microsoft.VisualStudio.Shell;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.SollaRen.DataSources;
using PostSharp.VisualStudio.SollaRen.Facade;
using System;
using System.ComponentModel.Composition;

namespace PostSharp.VisualStudio.SollaRen.DependencyInjection
{
    [Export( typeof(IOwnServiceRepository) )]
    public class SollaRenOwnServiceRepository : OwnServiceRepository
    {
        static SollaRenOwnServiceRepository()
        {
            // The static constructor runs once, before the first instance is built.
            SollaRenModule.EnsureInitialized();
        }
        public SollaRenOwnServiceRepository()
        {
            base.StartLoadPackageAsync( SollaRenPackage.Guid );
        }
    }
}
