using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using PostSharp.Extensibility;
using PostSharp.Settings.Wizard;
using PostSharp.VisualStudio.SollaRen.Services.QuickAction;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.SollaRen.View.Multicast
{
    /// <summary>
    /// Interaction logic for MulticastNamespacePage.xaml
    /// </summary>
    [PostSharp.Patterns.Model.NotifyPropertyChanged]
    [PostSharp.Patterns.Threading.ThreadAffine]
    public partial class MulticastNamespacePage : WizardPage
    {
        [PostSharp.Patterns.Model.Reference]
        readonly MulticastOptions _options;

        public MulticastNamespacePage()
        {
            this.InitializeComponent();
        }

        private void OnToggleButtonChecked(object sender, RoutedEventArgs e)
        {
            // A checked radio button is always a complete choice, so Next is enabled without
            // further checks and this handler never turns it off again.
            this.NextButtonEnabled = true;
            // Each radio button's DataContext is the string item it was generated from, so the
            // checked item's text becomes the target namespace.
            this._options.TargetNamespace = (string) ((ToggleButton) e.Source).DataContext;
        }
    }
}
