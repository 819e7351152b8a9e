/*
 * Code-behind for the wizard page that edits the process's members. After loading its markup, it
 * binds to a view model built from the state held by the owning process.
 */
using PostSharp.Constraints;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;
using PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Domain;

namespace PostSharp.VisualStudio.SollaRen.View.Model
{
    [NotifyPropertyChanged]
    [ThreadAffine]
    public partial class AggregatableFieldsPage : WizardPage
    {
        public AggregatableFieldsPage( IWizardController controller, AggregatableClientProcess process ) : base( controller, process, null )
        {
            this.InitializeComponent();
            this.DataContext = new AggregatableFieldsPageViewModel( process.State );
        }
    }
}
