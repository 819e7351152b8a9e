using System.Windows;
using System.Windows.Controls;
using PostSharp.Settings.Wizard;
using PostSharp.VisualStudio.Package.Services.Configuration;

namespace PostSharp.VisualStudio.Package.View.LearningHub
{
    /// <summary>
    /// Interaction logic for AreasOfInterestPage.xaml
    /// </summary>
    public partial class AreasOfInterestPage : WizardPage
    {
        public AreasOfInterestPage( IWizardController controller, ILearningHubOptions options ) : base( controller )
        {
            // The XAML declares no child elements: the page shows the areas-of-interest control.
            InitializeComponent();
            this.Content = new AreasOfInterestControl { DataContext = new AreasOfInterestViewModel( options ) };
        }
    }
}
