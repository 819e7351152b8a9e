using System.Windows;

namespace PostSharp.VisualStudio.Abstractions.Resources
{
    /// <summary>
    /// The shared styles and images of the extension's views.
    /// </summary>
    public partial class XamlResources : ResourceDictionary
    {
        public static XamlResources Instance { get; } = new();

        public XamlResources() => this.InitializeComponent();
    }
}
