using PostSharp.Patterns.Collections;

namespace PostSharp.VisualStudio.Package.View.AspectExplorer;

/// <summary>
/// Child nodes of a code tree node, looked up by short name and observable for changes.
/// </summary>
sealed internal class CodeTreeNodeViewModelCollection : AdvisableKeyedCollection<string, CodeTreeNodeViewModel>
{
    private readonly CodeTreeNodeViewModel _owner;

    public CodeTreeNodeViewModelCollection( CodeTreeNodeViewModel owner ) => this._owner = owner;

    /// <summary>
    /// An added node becomes a child of the owner of the collection.
    /// </summary>
    protected override void InsertItem( int index, CodeTreeNodeViewModel item )
    {
        item.Parent = this._owner;
        base.InsertItem( index, item );
    }

    /// <summary>
    /// Each node's ShortName is its key, so siblings cannot share a short name.
    /// </summary>
    protected override string GetKeyForItem(CodeTreeNodeViewModel item)
    {
        return item.ShortName;
    }
}
