/*
 * Supplies the wizard with its pages for an aggregatable-client quick action. GetPartsAsync wraps
 * a synchronous result in a completed task: one fields page built with the controller and this
 * process when the state has members, and no parts otherwise.
 */
using System.Threading.Tasks;
using PostSharp.Constraints;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;
using PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Domain;

namespace PostSharp.VisualStudio.SollaRen.View.Model
{
    [ThreadAffine]
    public sealed class AggregatableClientProcess : IWizardProcess
    {
        public AggregatableClientProcess( AggregatableClientActionInstanceState state )
        {
            this.State = state;
        }

        [Reference]
        public AggregatableClientActionInstanceState State { get; }
        
        public Task<IWizardPart[]> GetPartsAsync( IWizardController controller )
        {
            // With zero members there is nothing to choose, so the wizard receives an empty part
            // array.
            if ( this.State.Members.Count > 0 ) 
            {
                return Task.FromResult( new IWizardPart[]
                {
                    new AggregatableFieldsPage( controller, this )
                } );
            } 
            else 
            {
                return Task.FromResult( System.Array.Empty<IWizardPart>() );
            }
        }
    }
}
