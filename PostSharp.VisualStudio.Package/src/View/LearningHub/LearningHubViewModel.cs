/*
 * Builds the view model for a learning hub panel. It loads learning items from an XML document,
 * keeps those for the product chosen in the options, scores and sorts them, and puts them into
 * category view models. Read state comes from a registry key that is opened in the constructor and
 * closed in Dispose. When options change, the derived properties are signaled and the sorting runs
 * again; when an item's properties change, only the read fraction is signaled.
 */
using PostSharp.Platform;
using PostSharp.Sdk.User;
using PostSharp.VisualStudio.Abstractions.Options;
using PostSharp.VisualStudio.Package.Services.Configuration;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Xml;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Package.View.LearningHub;

[NotifyPropertyChanged]
[ThreadAffine]
internal class LearningHubViewModel : IDisposable
{
    /// <summary>
    /// Null when the parameterless constructor is used, which is why the members below check for
    /// null.
    /// </summary>
    private ILearningHubOptions _options;

    [Reference] public IRegistryKey RegistryKey { get; private set; }

    /// <summary>
    /// Holds items for every product, while Categories hold only the current product's items.
    /// </summary>
    [Child] private AdvisableCollection<LearningItemViewModel> _items = new();

    public bool ShowAllItems { get; set; }

    [Child] public AreasOfInterestViewModel AreasOfInterest { get; private set; }

    [Child(ItemsRelationship = RelationshipKind.Composition)]
    public AdvisableCollection<LearningItemCategoryViewModel> Categories { get; } = [
        new LearningItemCategoryViewModel(LearningItemCategory.AreaOfInterest, "Focus Zone"),
        new LearningItemCategoryViewModel(LearningItemCategory.None, "Learning Zone")
    ];

    public string Title => $"{this.ProductName} Learning Hub";

    [SafeForDependencyAnalysis]
    public string ProductName => this._options != null && this._options.Product != default
        ? this._options.Product.ToString()
        : "Aspect";

    [SafeForDependencyAnalysis]
    public System.Windows.Visibility VideoLinkVisibility
        => this._options?.Product is LearningHubProduct.PostSharp
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;

    /// <summary>
    /// Leaves the options null, so SortItems does nothing, ReadItemPercent is NaN and both content
    /// visibilities are collapsed.
    /// </summary>
    public LearningHubViewModel()
    {
        this.ContentVisibility = Visibility.Collapsed;
        this.NoContentVisibility = Visibility.Collapsed;
    }

    public LearningHubViewModel(XmlDocument document, ILearningHubOptions options)
    {
        this._options = options;
        this._options.Changed += this.OnOptionsChanged;

        this.RegistryKey = UserSettings.OpenRegistryKey(false, true, "Learn");

        if ( document != null )
        {
            var xmlItems = document.SelectNodes( "/Content/LearningItems/Item" );
            if ( xmlItems != null )
            {
                // Priorities count down in document order, so three items get 3, 2 and 1, and
                // earlier items rank higher.
                var priority = xmlItems.Count;
                foreach ( XmlElement item in xmlItems )
                {
                    var learningItem = new LearningItemViewModel( this, item, priority );
                    this._items.Add( learningItem );
                    ( (INotifyPropertyChanged) learningItem ).PropertyChanged += this.OnItemPropertyChanged;
                    priority--;
                }
            }

            // Must run after every item is added, or the categories stay empty.
            this.Refresh();

            this.ContentVisibility = Visibility.Visible;
            this.NoContentVisibility = Visibility.Collapsed;
        }
        else
        {
            this.ContentVisibility = Visibility.Collapsed;
            this.NoContentVisibility = Visibility.Visible;
        }
    }

    [Dispatched]
    private void OnOptionsChanged(object sender, EventArgs e)
    {
        NotifyPropertyChangedServices.SignalPropertyChanged( this, nameof(this.ReadItemPercent) );
        NotifyPropertyChangedServices.SignalPropertyChanged( this, nameof(this.ProgressVisibility) );
        NotifyPropertyChangedServices.SignalPropertyChanged( this, nameof(this.Title) );
        NotifyPropertyChangedServices.SignalPropertyChanged( this, nameof(this.ProductName) );
        this.Refresh();
    }

    private void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        NotifyPropertyChangedServices.SignalPropertyChanged( this, nameof(this.ReadItemPercent) );
    }

    public void Refresh()
    {
        this.SortItems();
    }

    private void SortItems()
    {
        if ( this._options != null )
        {
            this.AreasOfInterest = new AreasOfInterestViewModel( this._options );

            // Group by category.
            Dictionary<LearningItemCategory, LearningItemCategoryViewModel> categoryViewModels = new();
            // Clears the old contents and builds a lookup by category. An item whose category is
            // not one of the two listed would make the indexer below throw KeyNotFoundException.
            foreach (var category in this.Categories)
            {
                category.Items.Clear();
                categoryViewModels.Add( category.Category, category );
            }

            LearningHubProduct product = this._options.Product;
            bool ProductFilter( LearningItemViewModel i ) => i.Product == product;

            var items = this._items.Where( ProductFilter ).ToList();

            // Compute the score of each.
            foreach ( var item in items )
            {
                item.ComputeScore();
            }

            // Sort by score
            items.Sort( (a, b) => b.Score.CompareTo( a.Score ) );

            // Items are added in descending score order, so each category keeps that order.
            // List.Sort is not stable, so items with equal scores may come out in any order.
            foreach (var item in items)
            {
                categoryViewModels[item.Category].Items.Add(item);
            }
        }
    }

    public string ShowItemsText => this.ShowAllItems ? "Hide read items" : "Show all items";

    public void Dispose()
    {
        if ( this.RegistryKey != null )
        {
            this.RegistryKey.Close();
            this.RegistryKey = null;
        }
    }

    public bool IsItemRead( string uniqueId )
    {
        // Reports unread after Dispose. A missing value defaults to 0, and a stored value that is
        // not an int fails the cast.
        if ( this.RegistryKey == null )
        {
            return false;
        }

        return (int) this.RegistryKey.GetValue( uniqueId, 0 ) != 0;
    }


    [SafeForDependencyAnalysis]
    public double ReadItemPercent
    {
        get
        {
            if ( this._options == null )
            {
                return double.NaN;
            }

            return (double)this._items.Count( i => i.Product == this._options.Product && i.IsRead )
                   / (double) this._items.Count( i => i.Product == this._options.Product );
        }
    }

    [SafeForDependencyAnalysis]
    public Visibility ProgressVisibility
    {
        get
        {
            if ( this._options == null )
            {
                return Visibility.Collapsed;
            }

            // All returns true for an empty match, so the progress is hidden in the same case
            // where ReadItemPercent is NaN.
            if ( this._items.All( i => i.Product != this._options.Product ) )
            {
                return Visibility.Collapsed;
            }

            return Visibility.Visible;
        }
    }

    /// <summary>
    /// Get-only, so it is fixed by whichever constructor ran: visible only when a document was
    /// given.
    /// </summary>
    public Visibility ContentVisibility { get; }

    public Visibility NoContentVisibility { get; }
}
