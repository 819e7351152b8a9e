using PostSharp.Patterns.Collections;
using PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Domain;

namespace PostSharp.VisualStudio.SollaRen.View.Model
{
    /// <summary>
    /// What the page of the aggregatable fields shows: the fields of the class and the relationship chosen for each.
    /// </summary>
    public sealed class AggregatableFieldsPageViewModel
    {
        public AggregatableFieldsPageViewModel( AggregatableClientActionInstanceState state ) => this.Members = state.Members;

        public AdvisableCollection<AggregatableFieldViewModel> Members { get; }
    }
}
