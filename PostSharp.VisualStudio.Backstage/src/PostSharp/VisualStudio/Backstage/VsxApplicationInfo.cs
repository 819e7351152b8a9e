/*
 * Adapts Metalama's application info to PostSharp's settings interface, copying the package
 * version and name and fixing the product code to the Visual Studio extension.
 */
using Metalama.Backstage.Application;
using PostSharp.Settings.Abstractions;

namespace PostSharp.VisualStudio.Backstage
{
    internal class VsxApplicationInfo : PostSharp.Settings.Abstractions.IApplicationInfo
    {
        public VsxApplicationInfo(Metalama.Backstage.Application.IApplicationInfo info)
        {
            // A missing package version fails construction at once rather than yielding info
            // without a version.
            this.Version = info.PackageVersion ?? throw new System.InvalidOperationException("Unknown VSX version.");
            this.ProductName = info.Name;
        }

        public string Version { get; }

        public string ProductName { get; }

        public ProductCode ProductCode => ProductCode.VisualStudioExtension;
    }
}
