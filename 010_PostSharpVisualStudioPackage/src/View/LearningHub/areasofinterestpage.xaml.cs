using System.Windows;
using System.Windows.Controls;
using PostSharp.Settings.Wizard;

namespace PostSharp.VisualStudio.Package.View.LearningHub
{
    /// <summary>
    /// Interaction logic for AreasOfInterestPage.xaml
    /// </summary>
    public partial class AreasOfInterestPage : WizardPage
    {
        public AreasOfInterestPage()
        {
            // Builds the page content from the XAML, which declares no child elements, so the page
            // starts empty.
            InitializeComponent();
        }
    }
}
