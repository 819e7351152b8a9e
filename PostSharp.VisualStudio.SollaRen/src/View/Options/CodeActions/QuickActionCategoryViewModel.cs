using PostSharp.Patterns.Model;
using PostSharp.VisualStudio.SollaRen.Services.QuickAction;

namespace PostSharp.VisualStudio.SollaRen.View.Options.CodeActions
{
    /// <summary>
    /// An element of the tree of actions on the options page.
    /// </summary>
    public interface IQuickActionTreeViewElement
    {
    }

    /// <summary>
    /// A category of actions, shown as one expander: its actions, whether it is open, and the action selected in it.
    /// </summary>
    [NotifyPropertyChanged]
    public class QuickActionCategoryViewModel : IQuickActionTreeViewElement
    {
        public QuickActionCategoryViewModel( QuickActionCategory category ) => this.Name = category.Name;

        public string Name { get; }

        public bool IsSelected { get; set; }

        public QuickActionInstanceViewModel? SelectedItem { get; set; }

        public QuickActionInstanceViewModelCollection Children { get; } = new();
    }
}
