/*
 * Publishes the package's own service repository to MEF as IOwnServiceRepository.
 */
using System.ComponentModel.Composition;
using PostSharp.VisualStudio.Abstractions;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Services;

namespace PostSharp.VisualStudio.Package.DependencyInjection
{
    [Export( typeof( IOwnServiceRepository ) )]
    public class VsxOwnServiceRepository : OwnServiceRepository
    {
        /// <summary>
        /// The static constructor runs before the type is first used, so MEF creating this export
        /// first initializes the package module.
        /// </summary>
        static VsxOwnServiceRepository()
        {
            PackageModule.EnsureInitialized();
        }
    }
}
