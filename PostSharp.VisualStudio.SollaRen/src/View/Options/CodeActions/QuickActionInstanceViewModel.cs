/*
 * Presents one quick action as an element of an options tree, copying its caption and description
 * and reading whether it is featured when built. Later edits to the featured flag are tracked so
 * callers can tell whether anything changed.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.SollaRen.Services.QuickAction;
using System;

namespace PostSharp.VisualStudio.SollaRen.View.Options.CodeActions
{
    [NotifyPropertyChanged]
    [ThreadAffine]
    public class QuickActionInstanceViewModel : IQuickActionTreeViewElement
    {
        private bool _isFeatured;
        /// <summary>
        /// Set to true by the first real change to IsFeatured and never cleared, so toggling the
        /// flag back to its first value still counts as a change.
        /// </summary>
        public bool AnyChangeMade { get; private set; }

        [Reference]
        [IgnoreAutoChangeNotification]
        public QuickActionCategoryViewModel Category { get; }

        public string Caption { get; set; }

        public string Description { get; set; }

        [Reference]
        public IQuickActionProperties Object { get; }

        public bool IsFeatured
        {
            get => _isFeatured;
            set
            {
                if (value != _isFeatured)
                {
                    _isFeatured = value;
                    AnyChangeMade = true;
                }
            }
        }

        public QuickActionInstanceViewModel(
            IQuickActionProperties quickActionInstance,
            IQuickActionVisibilityManager? quickActionVisibilityManager,
            QuickActionCategoryViewModel category)
        {
            Object = quickActionInstance;
            Caption = quickActionInstance.Caption;
            Description = quickActionInstance.Description;
            Category = category;
            if (quickActionVisibilityManager != null)
            {
                // Writes the field, not the property, so the initial state isn't recorded as a
                // change; without a manager it stays false.
                _isFeatured = quickActionVisibilityManager.GetVisibility(quickActionInstance.QuickAction) == QuickActionVisibility.Featured;
            }
        }
    }
}
