/*
 * A wizard page that lists the context namespace and each namespace enclosing it as choices. It
 * writes the namespace the user checks into the shared options as TargetNamespace and enables Next
 * once any choice is checked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using PostSharp.Extensibility;
using PostSharp.Settings.Wizard;
using PostSharp.VisualStudio.SollaRen.Services.QuickAction;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.Linq;

namespace PostSharp.VisualStudio.SollaRen.View.Multicast
{
    /// <summary>
    /// Interaction logic for MulticastNamespacePage.xaml
    /// </summary>
    [PostSharp.Patterns.Model.NotifyPropertyChanged]
    [PostSharp.Patterns.Threading.ThreadAffine]
    public partial class MulticastNamespacePage : WizardPage
    {
        /// <summary>
        /// Holds the options that receive the chosen namespace. The parameterless constructor
        /// leaves this null.
        /// </summary>
        [PostSharp.Patterns.Model.Reference]
        readonly MulticastOptions _options;

        public MulticastNamespacePage()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Offers the namespace of the context and each namespace that contains it: "A.B" gives "A" and "A.B".
        /// </summary>
        public MulticastNamespacePage( IWizardController controller, MulticastOptions options ) : base( controller )
        {
            this.InitializeComponent();
            this._options = options;
            // A null ContextNamespace becomes an empty string. That splits into one empty part, so
            // the list then holds a single empty string.
            var parts = ( options.ContextNamespace ?? "" ).Split( '.' );
            // Joining the first n parts gives the prefixes shortest first, so parts A, B and C
            // give A, A.B and A.B.C.
            this.items.ItemsSource = Enumerable.Range( 1, parts.Length ).Select( n => string.Join( ".", parts.Take( n ) ) ).ToList();
        }

        private void OnToggleButtonChecked(object sender, RoutedEventArgs e)
        {
            this.NextButtonEnabled = true;
            // Each item's DataContext is its string from ItemsSource, hence the cast. Nothing here
            // sets NextButtonEnabled back to false.
            this._options.TargetNamespace = (string) ((ToggleButton) e.Source).DataContext;
        }
    }
}
