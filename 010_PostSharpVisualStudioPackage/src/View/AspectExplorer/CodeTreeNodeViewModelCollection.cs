using PostSharp.Patterns.Collections;

namespace PostSharp.VisualStudio.Package.View.AspectExplorer;

/// <summary>
/// Child nodes of a code tree node, looked up by short name and observable for changes.
/// </summary>
sealed internal class CodeTreeNodeViewModelCollection : AdvisableKeyedCollection<string, CodeTreeNodeViewModel>
{
    /// <summary>
    /// Each node's ShortName is its key, so siblings cannot share a short name.
    /// </summary>
    protected override string GetKeyForItem(CodeTreeNodeViewModel item)
    {
        return item.ShortName;
    }
}
