/*
 * Wizard page that lists the process's quick actions and keeps Next disabled until one is
 * selected. Choosing Next, or a navigate event from the list, hands the selected instance to the
 * process, which branches the wizard.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;
using PostSharp.VisualStudio.SollaRen.Services.QuickAction;
using System;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.SollaRen.View.Options.CodeActions
{
    [NotifyPropertyChanged]
    [ThreadAffine]
    public sealed partial class SelectActionPage : WizardPage
    {
        [Reference]
        private readonly SelectActionProcess _process;

        public SelectActionPage( IWizardController controller, SelectActionProcess process, SelectActionOptions options )
            : base( controller, process, null )
        {
            this._process = process;
            this.InitializeComponent();
            this.promptLabel.Content = options.Prompt;
            this.actionList.ItemsSource = process.QuickActions;
            // Starts disabled because the list has no selection yet, and the property-changed
            // handler enables it.
            this.NextButtonEnabled = false;
        }

        public override async Task OnNextAsync()
        {
            // The cast throws InvalidCastException if the selected item is not an
            // IQuickActionInstance.
            await this._process.BranchToQuickActionAsync( this.Controller, (IQuickActionInstance) this.actionList.SelectedItem );
        }

        private void OnActionListPropertyChanged( object sender, System.ComponentModel.PropertyChangedEventArgs e )
        {
            if ( e.PropertyName == "SelectedItem" )
            {
                this.NextButtonEnabled = this.actionList.SelectedItem != null;
            }
        }

        /// <summary>
        /// async void because this is an event handler, so no caller can await it or catch its
        /// exceptions.
        /// </summary>
        private async void OnActionListNavigate( object sender, EventArgs e )
        {
            await this.OnNextAsync();
        }
    }
}
