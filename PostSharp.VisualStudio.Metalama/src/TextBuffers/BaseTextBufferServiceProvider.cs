/*
 * Lets derived editor providers get one TextBufferServicesImpl per text buffer, built from a set
 * of manually imported services that the provider instance shares across all buffers it serves.
 * GetServices reads the Metalama service provider before it creates anything. It then caches the
 * result in the buffer's property bag, so repeated calls for the same buffer return the same
 * object.
 */
using Metalama.Framework.DesignTime.Contracts;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Services;
using PostSharp.VisualStudio.Abstractions.Services.ProjectSystem;
#pragma warning disable LAMA0460

namespace PostSharp.VisualStudio.Metalama.TextBuffers
{
    internal abstract class BaseTextBufferServiceProvider
    {
        private readonly ITextBufferServiceDependencies _services = new ImportedServices();

        protected TextBufferServicesImpl GetServices( ITextBuffer textBuffer )
        {
            _ = this._services.MetalamaServiceProvider; // to make sure it's initialized in the right thread

            // The factory runs only on the first call for a given buffer, and the cast needs the
            // buffer to implement ITextBuffer2.
            return textBuffer.Properties.GetOrCreateSingletonProperty(
                () => new TextBufferServicesImpl( (ITextBuffer2) textBuffer, this._services ) );
        }

#pragma warning disable LAMA0806
#pragma warning disable LAMA0074
#pragma warning disable CS0067 // The event is never used
        [ImportManually( Optional = false )]
        private sealed class ImportedServices : AsyncInitializedObject, ITextBufferServiceDependencies
        {
            public IClassificationTypeRegistryService RegistryService { get; private set; }

            public MetalamaServiceProvider MetalamaServiceProvider { get; private set; }

            public WorkspaceProvider WorkspaceProvider { get; private set; }

            public ILicensingService LicensingService { get; private set; }
        }
#pragma warning restore CS0067 // The event is never used
    }
}
