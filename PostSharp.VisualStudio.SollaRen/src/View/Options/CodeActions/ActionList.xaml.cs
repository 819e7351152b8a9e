/*
 * Groups quick-action properties into category view models, shows them in an accordion and tracks
 * one selected action across all categories. The control stays disabled until the quick-action
 * visibility manager import resolves, and only then binds the accordion to itself. Assigning
 * ItemsSource rebuilds the categories and subscribes to each one's property changes. The category
 * and list selection handlers work together so that _selectedItem always belongs to the currently
 * open category. Double-clicks raise Navigate, and wheel events are passed on to enclosing scroll
 * containers.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.SollaRen.Services.QuickAction;

namespace PostSharp.VisualStudio.SollaRen.View.Options.CodeActions
{
    /// <summary>
    /// Interaction logic for ActionList.xaml
    /// </summary>
    [NotifyPropertyChanged]
    [ThreadAffine]
    public sealed partial class ActionList : UserControl, INotifyPropertyChanged
    {
        public event EventHandler? Navigate;

        [Import]
        private AsyncRef<IQuickActionVisibilityManager> QuickActionVisibilityManager { get; set; }

        [Reference] private IEnumerable<IQuickActionProperties>? _itemsSource;

        [Child(ItemsRelationship = RelationshipKind.Reference)]
        private ImmutableList<QuickActionCategoryViewModel>? _categories;

        [Reference] private QuickActionInstanceViewModel? _selectedItem;

        public ActionList()
        {
            InitializeComponent();
            // Kept disabled because item view models read the visibility manager's resolved value,
            // which may not exist yet.
            IsEnabled = false;
            // ContinueWith without options runs OnInitialized whether the wait completes, faults
            // or is cancelled; the Dispatched attribute moves that call to the UI thread.
            _ = this.QuickActionVisibilityManager.WhenAvailableAsync(ApplicationClosingCancellation.Token)
                    .ContinueWith(OnInitialized, TaskScheduler.Current);
        }

        [Dispatched]
        private void OnInitialized(Task t)
        {
            this.accordion.DataContext = this;
            IsEnabled = true;
        }

        /// <summary>
        /// Null when no action is selected; otherwise the underlying properties wrapped by the
        /// selected view model.
        /// </summary>
        public IQuickActionProperties SelectedItem => this._selectedItem?.Object;

        public IEnumerable<IQuickActionProperties> ItemsSource
        {
            get => _itemsSource;
            set
            {
                _itemsSource = value;
                var categories = new Dictionary<QuickActionCategory, QuickActionCategoryViewModel>();
                // Actions without a category fall into General, and the dictionary ensures one
                // view model per distinct category.
                foreach (var action in _itemsSource)
                {
                    var category = action.QuickAction.Category ?? QuickActionCategory.General;

                    if (!categories.TryGetValue(category, out var categoryViewModel))
                    {
                        categoryViewModel = new QuickActionCategoryViewModel(category);
                        ((INotifyPropertyChanged)categoryViewModel).PropertyChanged += OnCategoryPropertyChanged;
                        categories.Add(category, categoryViewModel);
                    }

                    // Reads the resolved visibility manager, so items are expected to be assigned
                    // after initialization.
                    categoryViewModel.Children.Add(new QuickActionInstanceViewModel(action,
                        this.QuickActionVisibilityManager.Value, categoryViewModel));
                }

                // Categories are ordered by name, so the accordion order does not depend on input
                // order.
                this._categories = [.. categories.Values.OrderBy(model => model.Name)];

                // The first category by name starts open and becomes the tracked category.
                this._categories[0].IsSelected = true;
                this._selectedCategory = this._categories[0];
                this.accordion.ItemsSource = this._categories;
            }
        }

        /// <summary>
        /// Reacts to any property change by re-checking IsSelected, so the event's property name is
        /// not inspected.
        /// </summary>
        private void OnCategoryPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Events raised before the category list exists are ignored.
            if (this._categories is null)
            {
                return;
            }

            var viewModel = (QuickActionCategoryViewModel)sender!;

            // Opening a category restores its remembered item as the control's selection and
            // closes all other categories, keeping exactly one open.
            if (viewModel.IsSelected)
            {
                this._selectedCategory = viewModel;
                this._selectedItem = viewModel.SelectedItem;
                foreach (var otherCategory in this._categories)
                {
                    if (viewModel != otherCategory)
                    {
                        otherCategory.IsSelected = false;
                    }
                }
            }
            else
            {
                // Closing a category clears the selection only if the selection came from that
                // category.
                if (this._selectedItem == viewModel.SelectedItem)
                {
                    this._selectedItem = null;
                }
            }
        }

        [Reference] private QuickActionCategoryViewModel? _selectedCategory;

        /// <summary>
        /// Each category remembers its own list selection, but that selection becomes the control's
        /// selection only when the category is the open one.
        /// </summary>
        private void OnListSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                var selectedItem = (QuickActionInstanceViewModel)e.AddedItems[0]!;
                selectedItem.Category.SelectedItem = selectedItem;

                if (selectedItem.Category == this._selectedCategory)
                {
                    this._selectedItem = selectedItem;
                }
            }
            else
            {
                // An emptied list selection clears the control's selection.
                this._selectedItem = null;
            }
        }

        private void OnItemDoubleClicked(object sender, MouseEventArgs e)
        {
            this.Navigate?.Invoke(this, EventArgs.Empty);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Marking the preview handled keeps the list from scrolling itself; re-raising
            // MouseWheel on the ListBox lets it bubble to ancestor containers.
            e.Handled = true;
            // Create the event and set its routed event
            var e2 = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = MouseWheelEvent
            };

            // Tell the scrollviewer that it is now its turn to handle the event
            ((ListBox)sender).RaiseEvent(e2);
        }
    }
}
