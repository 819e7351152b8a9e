using System;

using PostSharp.Aspects;
using PostSharp.Serialization;

namespace PostSharp.VisualStudio.Abstractions.DependencyInjection
{
  /// <summary>
  /// Code-injected <see cref="OwnServiceCatalogue"/> repository implementation and registration logic that
  /// provides catalogues that are fixed at compile time.
  /// </summary>
  [PSerializable]
  public class OwnServiceRepositoryAspect : TypeLevelAspect
  {
    /// <summary>
    /// Shared compile-time catalogue of services in the PostSharp package.
    /// Code injected in the class this aspect is applied to, i.e. implementation of
    /// <see cref="IOwnServiceRepository"/> will provide access to it as well as will expose it for registration
    /// in the global container of services that are supposed to be injected into view models using
    /// <see cref="OwnServiceProvider"/>.
    /// </summary>
    internal static readonly OwnServiceCatalogue CompileTimeCatalogue = new OwnServiceCatalogue();

    /// <summary>
    /// Instance field so PSerializable stores the captured catalogue with the aspect and restores
    /// that same content at run time.
    /// </summary>
    private OwnServiceCatalogue _catalogue;

    /// <summary>
    /// Called at compile time, used to capture <see cref="CompileTimeCatalogue"/> into <see cref="_catalogue"/>.
    /// </summary>
    /// <param name="type">Metadata of the type this aspect is applied to.</param>
    /// <param name="aspectInfo">Info provided by PostSharp engine.</param>
    public override void CompileTimeInitialize( Type type, AspectInfo aspectInfo )
    {
      // Every type carrying this aspect captures the same static catalogue, so all of them
      // register identical content at run time.
      _catalogue = CompileTimeCatalogue;
    }

    /// <summary>
    /// Called at run-time, used to register <see cref="_catalogue"/> instance
    /// captured at compile-time in the <see cref="CompileTimeInitialize"/> method.
    /// </summary>
    /// <param name="type">Type this aspect is applied to (provided by PostSharp engine).</param>
    public override void RuntimeInitialize( Type type )
    {
      // Runs once per type carrying the aspect; with several such types, the same catalogue
      // content is added to the provider more than once.
      OwnServiceProvider.Instance.AddCatalogue( _catalogue );
    }
  }
}
