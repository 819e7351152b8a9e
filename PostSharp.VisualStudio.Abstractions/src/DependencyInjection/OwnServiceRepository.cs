using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;

using PostSharp.Aspects;
using PostSharp.Patterns.Threading;
using PostSharp.Serialization;
using PostSharp.VisualStudio.Abstractions.Utils;

namespace PostSharp.VisualStudio.Abstractions.DependencyInjection
{
  /// <summary>
  /// Contract between VSX packages and core PostSharp package for providing instances of <see cref="OwnServiceCatalogue"/>.
  /// </summary>
  [Export( typeof(IOwnServiceRepository) )]
  [PSerializable]
  [OwnServiceRepositoryAspect]
  public class OwnServiceRepository : IOwnServiceRepository
  {
    /// <summary>
    /// Default constructor used solely by MEF to create instance of this class for the purpose of service discovery.
    /// </summary>
    protected OwnServiceRepository() { }

    /// <summary>
    /// Performs initialization of this class.
    /// This method has to be called from the context of the UI thread at the time of <see cref="MicrosoftPackage"/> initialization.
    /// </summary>
    public void Initialize()
    {
    }

    /// <summary>
    /// Loads package with given <paramref name="guid">GUID</paramref> using <see cref="IVsShell7Fixed.LoadPackageAsync"/>.
    /// </summary>
    /// <param name="guid">Package GUID.</param>
    /// <returns>Awaitable task.</returns>
    /// <exception cref="VsxAssertionFailedException">Failed to get SVsShell service.</exception>
    protected async Task StartLoadPackageAsync( Guid guid )
    {
      // The provider is awaited first so the service lookup runs against an initialized provider;
      // the lookup itself may complete off the UI thread.
      var serviceProvider = await VsServiceProviderFactory.GetInitializedProviderAsync();
      // The cast to IVsShell7Fixed throws InvalidCastException rather than yielding null, so the
      // null check below only covers a missing SVsShell service.
      var shell = (IVsShell7Fixed) await serviceProvider.AsyncServiceProvider.GetServiceAsync( typeof(SVsShell) );
      if ( shell == null )
        throw new VsxAssertionFailedException( "Cannot get SVsShell." );

      // LoadPackageAsync is a shell call, so the switch to the main thread must come after the
      // lookup and before that call.
      await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

      // The returned load operation is not awaited, so this method completes once loading has been
      // requested, not when the package is loaded.
      shell.LoadPackageAsync( ref guid );
    }
  }
}
