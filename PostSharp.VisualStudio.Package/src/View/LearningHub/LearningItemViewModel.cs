/*
 * Holds one learning-hub entry built from an XML element and shows it in the hub's list. The
 * constructor reads the entry's fields and splits its comma-separated qualifiers into a product
 * and a set of other qualifiers. It also loads the read flag from the hub. `Score` stays zero
 * until `ComputeScore` runs, and `ComputeScore` uses the hub's areas of interest. Setting `IsRead`
 * writes to the hub's registry key, and `Visibility` also depends on the hub's `ShowAllItems`.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System;
using System.Windows;
using System.Windows.Media;
using Microsoft.VisualStudio.Shell;
using PostSharp.VisualStudio.Abstractions.Utils;
using PostSharp.VisualStudio.Package.Services.Configuration;

#pragma warning disable VSTHRD010
#pragma warning disable VSTHRD110
#pragma warning disable VSTHRD012

namespace PostSharp.VisualStudio.Package.View.LearningHub;

[ThreadAffine]
[NotifyPropertyChanged]
internal class LearningItemViewModel
{
    private readonly string _uniqueId;
    private readonly int _originalScore;
    private readonly int _level;
    private static readonly Brush _hyperlinkBrush;

    static LearningItemViewModel()
    {
        // The brush is read once from the application resources and shared by every item, so
        // `Application.Current` must exist when the type is first used.
        _hyperlinkBrush = (Brush) Application.Current.Resources[VsBrushes.PanelHyperlinkKey];

    }

    private bool _isRead;

    [Reference]
    private LearningHubViewModel _learningHub;
    private LearningItemCategory _category;
    private LearningHubProduct _product;

    public LearningItemCategory Category
    {
        get => this._category;
        private set => this._category = value;
    }

    public LearningHubProduct Product
    {
        get => this._product;
        private set => this._product = value;
    }
        
    public void ComputeScore()
    {
        // The category is reset first, so a later recomputation clears a category left by an
        // earlier one.
        this.Category = LearningItemCategory.None;
        // For example, an original score of 5 and level 2 give 5 + 200 = 205.
        var score = this._originalScore + this._level * 100;

        foreach (var qualifier in this._qualifiers)
        {
            if (this._learningHub.AreasOfInterest.TryGetValue(qualifier, out var areaOfInterest) && areaOfInterest)
            {
                // The large bonus puts matching items ahead of the others while base scores stay
                // below 10000. For example, 205 becomes 10205. The break grants it once, however
                // many qualifiers match.
                score += 10000;
                this.Category = LearningItemCategory.AreaOfInterest;
                break;
            }
                    
        }

        this.Score = score;

    }

    private string _title;

    public string Title
    {
        get => this._title;
        private set => this._title = value;
    }

    private string _author;

    public string Author
    {
        get => this._author;
        private set => this._author = value;
    }

    private string _subtitle;

    public string Subtitle
    {
        get => this._subtitle;
        private set => this._subtitle = value;
    }

    private string _url;

    public string Url
    {
        get => this._url;
        private set => this._url = value;
    }

    public Visibility Visibility
    {
        get
        {
            // An item is hidden only when it is read and the hub is not showing all items.
            if (this._isRead && !this._learningHub.ShowAllItems)
            {
                return Visibility.Collapsed;
            }

            return Visibility.Visible;
        }
    }
    private int _score;

    public int Score
    {
        get => this._score;
        private set => this._score = value;
    }

    [SafeForDependencyAnalysis]
    public Brush TitleBrush => this._isRead ? Brushes.Gray : _hyperlinkBrush;

    public bool IsRead
    {
        get
        {
            return this._isRead;
        }

        set
        {
            // Returning when the value is unchanged avoids redundant registry writes.
            if (this._isRead == value)
            {
                return;
            }

            this._isRead = value;

            if (value)
            {
                // A read item is stored as a DWORD of 1 named by its unique id.
                this._learningHub.RegistryKey.SetDWordValue(this._uniqueId, 1);
            }
            else
            {
                // Passing false means no exception is thrown when the value is already absent.
                this._learningHub.RegistryKey.DeleteValue(this._uniqueId, false);
            }
        }
    }

    public string CheckBoxToolTip => this._isRead ? "Mark as unread." : "Mark as read.";
        
    private double _opacity;

    public double Opacity
    {
        get => this._opacity;
        set => this._opacity = value;
    }

    [Child]
    private AdvisableHashSet<string> _qualifiers = new();

    internal LearningItemViewModel(
        LearningHubViewModel learningHub,
        System.Xml.XmlElement source,
        int originalScore)
    {
        this._learningHub = learningHub;
        this._originalScore = originalScore;
        this.Opacity = 1.0;

        this._uniqueId = source.GetElementString("UniqueId");
        this.Title = source.GetElementString("Title");
        this.Author = source.GetElementString("Author");
        this.Subtitle = source.GetElementString("Subtitle");
        this.Url = source.GetElementString("Url");
        this._level = source.GetElementInt32("Level");

        // The field starts false, so an item that is already read goes through the setter and
        // writes its registry value again.
        this.IsRead = learningHub.IsItemRead(this._uniqueId);

        var qualifiers = source.GetElementString("Qualifiers");
        if (!string.IsNullOrEmpty(qualifiers))
        {
            // For example, "PostSharp, Caching,,Logging" sets the product to PostSharp and leaves
            // Caching and Logging as qualifiers. Empty entries are dropped.
            foreach (var qualifier in qualifiers.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var trimmedQualifier = qualifier.Trim();

                switch (trimmedQualifier)
                {
                    case "PostSharp":
                        this.Product = LearningHubProduct.PostSharp;
                        // Product names are not added to the qualifiers. If both names appear, the
                        // last one wins.
                        continue;
                    case "Metalama":
                        this.Product = LearningHubProduct.Metalama;
                        continue;
                }

                this._qualifiers.Add(trimmedQualifier);
            }
        }

    }
}        
