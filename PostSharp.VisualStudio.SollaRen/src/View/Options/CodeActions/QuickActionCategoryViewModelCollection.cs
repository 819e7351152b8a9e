/*
 * Gives a named list type for quick action category view models, adding no behavior of its own.
 */
using System.Collections.ObjectModel;

namespace PostSharp.VisualStudio.SollaRen.View.Options.CodeActions
{
    /// <summary>
    /// All ordered, index-based add, insert and remove behavior comes unchanged from
    /// Collection&lt;T&gt;.
    /// </summary>
    public class QuickActionCategoryViewModelCollection : Collection<QuickActionCategoryViewModel>
    {
    }
}
