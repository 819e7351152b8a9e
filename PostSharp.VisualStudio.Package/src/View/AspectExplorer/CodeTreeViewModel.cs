using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Imaging.Interop;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Abstractions.Options;

namespace PostSharp.VisualStudio.Package.View.AspectExplorer
{
    /// <summary>
    /// The model of a tree view of the Aspect Explorer: its root, its selection, and how it is grouped and sorted.
    /// </summary>
    [NotifyPropertyChanged]
    [ThreadAffine]
    internal class CodeTreeViewModel
    {
        /// <summary>The height of a row of the tree view, to count the rows that <see cref="Height"/> shows.</summary>
        private const int _rowHeight = 16;

        public CodeGrouping Grouping { get; set; }

        public CodeSortOrder SortOrder { get; set; }

        [Child]
        public CodeTreeNodeViewModel? Root { get; set; }

        [Reference]
        public CodeTreeNodeViewModel? SelectedNode { get; set; }

        /// <summary>The height of the tree view.</summary>
        public int Height { get; set; }

        /// <summary>How many nodes the tree view shows without scrolling; at least one screen of the default height.</summary>
        public int MaxVisibleNodeCount => this.Height > 0 ? this.Height / _rowHeight : 20;
    }

    /// <summary>
    /// A node of a tree of the Aspect Explorer: a declaration, or a group of declarations, with the effects of the
    /// aspects on it.
    /// </summary>
    [NotifyPropertyChanged]
    [ThreadAffine]
    internal class CodeTreeNodeViewModel
    {
        [Reference]
        private readonly IComparer<CodeTreeNodeViewModel> _childrenSorter;

        private IReadOnlyList<CodeTreeNodeViewModel>? _sortedChildren;

        public CodeTreeNodeViewModel( ImageMoniker icon, string? fullPath, string shortName, IComparer<CodeTreeNodeViewModel> childrenSorter, DeclarationKind kind, string? sortKey )
        {
            this.Icon = icon;
            this.FullPath = fullPath;
            this.ShortName = shortName;
            this._childrenSorter = childrenSorter;
            this.Kind = kind;
            this.SortKey = sortKey;
            this.Children = new CodeTreeNodeViewModelCollection( this );
        }

        public ImageMoniker Icon { get; }

        /// <summary>The full name of the declaration, against which the names of the children are made relative.</summary>
        public string? FullPath { get; }

        public string ShortName { get; }

        public DeclarationKind Kind { get; }

        public string? SortKey { get; }

        [Reference]
        public CodeTreeNodeViewModel? Parent { get; set; }

        [Child]
        public CodeTreeNodeViewModelCollection Children { get; }

        /// <summary>The children in the order of the sorter, computed when first read.</summary>
        public IReadOnlyList<CodeTreeNodeViewModel> SortedChildren => this._sortedChildren ??= this.Children.OrderBy( c => c, this._childrenSorter ).ToList();

        [Child]
        public ICollection<DeclarationInfo> Declarations { get; } = new AdvisableCollection<DeclarationInfo>();

        /// <summary>What the aspects do to the declarations of the node: texts, transformations and commands.</summary>
        [Child]
        public AdvisableCollection<object> Effects { get; } = new();

        public bool IsExpanded { get; set; }

        public bool IsSelected { get; set; }

        public void AddEffect( object effect ) => this.Effects.Add( effect );

        /// <summary>The selected node of the subtree, this one included, or null.</summary>
        public CodeTreeNodeViewModel? GetSelectedNode()
            => this.IsSelected ? this : this.Children.Select( c => c.GetSelectedNode() ).FirstOrDefault( n => n != null );
    }

    internal delegate CodeTreeNodeViewModel CreateTreeNodeCallback();
}
