/*
 * Names a collection of quick action instance view models, adding nothing to AdvisableCollection.
 */
using PostSharp.Patterns.Collections;
using PostSharp.VisualStudio.SollaRen.Services.QuickAction;

namespace PostSharp.VisualStudio.SollaRen.View.Options.CodeActions
{
    public class QuickActionInstanceViewModelCollection : AdvisableCollection<QuickActionInstanceViewModel>
    {        
    }
}
