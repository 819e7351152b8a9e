using Microsoft.VisualStudio.Text.Classification;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Services;
using PostSharp.VisualStudio.Abstractions.Services.ProjectSystem;

namespace PostSharp.VisualStudio.Metalama.TextBuffers
{
    /// <summary>
    /// The services that the classification and QuickInfo of every text buffer share.
    /// </summary>
    internal interface ITextBufferServiceDependencies : IAsyncInitializedService
    {
        IClassificationTypeRegistryService RegistryService { get; }

        MetalamaServiceProvider MetalamaServiceProvider { get; }

        WorkspaceProvider WorkspaceProvider { get; }

        ILicensingService LicensingService { get; }
    }
}
