/*
 * A wizard page that shows a MulticastOptions object as its DataContext and, after each option
 * change, lets the user continue only while TypeVisibility.IncludeAny is true.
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
    /// Interaction logic for MulticastTypePage.xaml
    /// </summary>
    [PostSharp.Patterns.Threading.ThreadAffine]
    [PostSharp.Patterns.Model.NotifyPropertyChanged]
    public partial class MulticastTypePage : WizardPage
    {
        public MulticastTypePage()
        {
            InitializeComponent();
        }

        public MulticastTypePage( IWizardController controller, MulticastOptions options ) : base( controller )
        {
            this.InitializeComponent();
            // OnPropertyChanged reads the options back from DataContext, so DataContext must stay
            // this object.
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
            // This is re-evaluated on any property change, not only on changes to TypeVisibility.
            this.NextButtonEnabled = options.TypeVisibility.IncludeAny;
        }
    }
}
