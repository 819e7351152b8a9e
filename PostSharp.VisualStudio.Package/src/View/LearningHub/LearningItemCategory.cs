using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Package.View.LearningHub;

/// <summary>
/// Where the learning hub lists an item: with the user's areas of interest, or with the rest.
/// </summary>
internal enum LearningItemCategory
{
    None,
    AreaOfInterest
}

/// <summary>
/// A titled group of learning items of one category.
/// </summary>
[NotifyPropertyChanged]
[ThreadAffine]
internal class LearningItemCategoryViewModel
{
    public LearningItemCategoryViewModel( LearningItemCategory category, string title )
    {
        this.Category = category;
        this.Title = title;
    }

    public LearningItemCategory Category { get; }

    public string Title { get; }

    [Child( ItemsRelationship = RelationshipKind.Reference )]
    public AdvisableCollection<LearningItemViewModel> Items { get; } = new();
}
