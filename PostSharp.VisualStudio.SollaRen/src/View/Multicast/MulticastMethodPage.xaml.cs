/*
 * A wizard page that shows a MulticastOptions object as its DataContext and, after each change to
 * those options, recomputes NextButtonEnabled. The user may go on only when at least one method
 * visibility and at least one kind of method are selected.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using PostSharp.Settings.Wizard;
using PostSharp.VisualStudio.SollaRen.Services.QuickAction;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.SollaRen.View.Multicast
{
    /// <summary>
    /// Interaction logic for MulticastMethodPage.xaml
    /// </summary>
    [PostSharp.Patterns.Model.NotifyPropertyChanged]
    [PostSharp.Patterns.Threading.ThreadAffine]
    public partial class MulticastMethodPage : WizardPage
    {
        public MulticastMethodPage()
        {
            InitializeComponent();
        }

        public MulticastMethodPage( IWizardController controller, MulticastOptions options ) : base( controller )
        {
            this.InitializeComponent();
            // OnPropertyChanged casts DataContext back to MulticastOptions, so DataContext must
            // keep holding the options object.
            this.DataContext = options;
            // The weaver makes the options notify their changes.
            if ( (object) options is INotifyPropertyChanged notifying )
            {
                notifying.PropertyChanged += this.OnPropertyChanged;
            }
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var options = (MulticastOptions)this.DataContext;
            // This runs for every property change, whatever its name. Example:
            // IncludeAnyMethodVisibility true with all three kinds false gives false, and checking
            // IncludeStaticConstructor then gives true.
            this.NextButtonEnabled = options.IncludeAnyMethodVisibility && (options.IncludeNormalMethod || options.IncludeInstanceConstructor || options.IncludeStaticConstructor);

        }
    }
}
