/*
 * Creates the shared instance once, before any static member uses it.
 */
namespace PostSharp.VisualStudio.Abstractions.DependencyInjection;

public sealed partial class VsServiceProviderFactory
{
    static VsServiceProviderFactory()
    {
        _instance = new VsServiceProviderFactory();
    }
}
