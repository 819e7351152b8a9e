/*
 * Resolves imports through Visual Studio's MEF export provider rather than a service registry.
 * Both methods wait for the initialized VS service provider, switch to the main thread, and query
 * DefaultExportProvider with an import definition matching the contract type's full name and
 * accepting every export.
 */
using System;
using System.Collections;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Primitives;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using PostSharp.Serialization;

namespace PostSharp.VisualStudio.Abstractions.DependencyInjection
{
    [PSerializable]
    public sealed class MefImportAttribute : AsyncImportAttribute
    {

        public MefImportAttribute(Type contractType) : base(contractType)
        {
        }

        public MefImportAttribute()
        {
        }

        protected override async Task<object?> GetServiceCoreAsync(CancellationToken cancellationToken)
        {
            var serviceProvider = await VsServiceProviderFactory.GetInitializedProviderAsync(cancellationToken);
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            // With ZeroOrOne, no export yields null through SingleOrDefault, while MEF raises a
            // cardinality mismatch if more than one export matches.
            var import = new ImportDefinition(exportDefinition => true, this.ContractType!.FullName!, ImportCardinality.ZeroOrOne, false, false);
            return serviceProvider.ComponentModel.DefaultExportProvider.GetExports(import).SingleOrDefault()?.Value;
        }

        protected override async Task GetServicesCoreAsync(IList list, CancellationToken cancellationToken)
        {
            var serviceProvider = await VsServiceProviderFactory.GetInitializedProviderAsync(cancellationToken);
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            ImportDefinition import = new ImportDefinition(exportDefinition => true, ContractType!.FullName!, ImportCardinality.ZeroOrMore, false, false);
            // Export values are appended to the caller's list; items already in it are kept.
            foreach (object export in serviceProvider.ComponentModel.DefaultExportProvider.GetExports(import).Select(export => export.Value))
            {
                list.Add(export);
            }
        }
    }
}
