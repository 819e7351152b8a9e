/*
 * A WPF user control that displays the MetalamaImage XAML markup and does nothing beyond loading
 * it.
 */
#pragma warning disable

using System.Windows;
using System.Windows.Controls;

using System.Windows.Markup;
using System.Windows.Media.Animation;

using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Model;

namespace PostSharp.Settings.Metalama.Resources
{
    /// <summary>
    /// Interaction logic for MetalamaImage.xaml.
    /// </summary>
    [Immutable]
    public partial class MetalamaImage : UserControl
    {
        public MetalamaImage()
        {
            // Loads the compiled XAML. Without this call the control shows nothing.
            this.InitializeComponent();
        }
    }
}
