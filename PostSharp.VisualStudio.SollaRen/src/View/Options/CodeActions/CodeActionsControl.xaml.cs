/*
 * A WPF options control that lists quick actions grouped by category and lets the user mark each
 * one featured or hidden. Outside the designer, the constructor disables the control and waits for
 * the visibility manager. Once it is available, the control builds category and action view models
 * from the provider and binds them to the list. The Loaded handler rebuilds the list only after
 * that first load. ApplyCheckboxChanges then writes back the changed items, and it relies on
 * _categories having been filled by LoadActions.
 */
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
using PostSharp.Settings.Abstractions;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.SollaRen.Services.QuickAction;

namespace PostSharp.VisualStudio.SollaRen.View.Options.CodeActions
{
    [NotifyPropertyChanged]
    [ThreadAffine]
    [HasInheritedAttribute]
    public partial class CodeActionsControl : UserControl
    {
        [Import]
        private AsyncRef<QuickActionProvider> QuickActionProvider { get; set; }

        [Import]
        private AsyncRef<IQuickActionVisibilityManager> QuickActionVisibilityManager { get; set; }

        /// <summary>
        /// Category view models in this list are marked as owned children of the control. Each load
        /// replaces the whole list.
        /// </summary>
        [Child( ItemsRelationship = RelationshipKind.Composition )]
        private ImmutableList<QuickActionCategoryViewModel> _categories;

        /// <summary>
        /// Set by OnInitialized and never cleared. It lets the Loaded handler know whether the
        /// provider and manager can be used yet.
        /// </summary>
        private bool _initialized;

        public CodeActionsControl()
        {
            InitializeComponent();

            if ( !DesignerProperties.GetIsInDesignMode( this ) )
            {
                this.IsEnabled = false;

                // The control stays disabled until the visibility manager is available; the
                // continuation then loads the list and re-enables it, on the captured
                // synchronization context so it runs on the control's thread.
                QuickActionVisibilityManager.WhenAvailableAsync( ApplicationClosingCancellation.Token ).ContinueWith( OnInitialized, TaskScheduler.FromCurrentSynchronizationContext() );
            }
        }

        /// <summary>
        /// The task argument is ignored. Because ContinueWith is called without continuation
        /// options, this also runs when the wait was cancelled or faulted.
        /// </summary>
        private void OnInitialized( Task obj )
        {
            // Refresh the list and state.
            _initialized = true;
            LoadActions();

            this.IsEnabled = true;
        }

        private void LoadActions()
        {
            // Groups actions so each distinct category gets exactly one view model, created the
            // first time an action of that category appears.
            Dictionary<QuickActionCategory, QuickActionCategoryViewModel> categories = new();

            AsyncRef<QuickActionProvider> quickActionProvider = QuickActionProvider;

            // Eval all available quick actions and fill up the underlying lists.
            foreach ( IQuickAction action in quickActionProvider.Value.GetActions( ApplicationClosingCancellation.Token ) )
            {
                // Actions without a category are shown under General.
                QuickActionCategory actionCategory = action.QuickAction.Category ?? QuickActionCategory.General;

                if (!categories.TryGetValue( actionCategory, out var category ))
                {
                    category = new QuickActionCategoryViewModel(actionCategory);
                    categories.Add(actionCategory, category);
                }

                // Actions keep the order the provider returned them in. Each one gets the
                // visibility manager and its parent category.
                category.Children.Add(new QuickActionInstanceViewModel(action, QuickActionVisibilityManager.Value, category));
            }

            // Only the categories are sorted, by Name. For example, "Threading" and "General" end
            // up as General first, then Threading.
            _categories = categories.Values.OrderBy( model => model.Name ).ToImmutableList();

            list.ItemsSource = _categories;
        }

        private void TreeViewKeyUp( object sender, KeyEventArgs e )
        {
            // Space or Enter toggles the selected action. When a category row is selected, the key
            // is left unhandled.
            if (e.Key is Key.Space or Key.Return)
            {
                if (list.SelectedItem is QuickActionInstanceViewModel item)
                {
                    item.IsFeatured = !item.IsFeatured;
                    e.Handled = true;
                }
            }
        }

        private void OnCodeActionsControlLoaded( object sender, RoutedEventArgs e )
        {
            // Since we are not using a visual factory, this will also be our (de facto) initialization point.

            SettingsServices.Instance.MetricsUtilities.ReportFeatureUsage( "QuickActionManagerWindow" );

            // Loading runs here once initialization has completed, and in the initialization
            // continuation; each run replaces the category list, so repeated calls are harmless.
            if ( _initialized )
            {
                LoadActions();
            }
        }

        public void ApplyCheckboxChanges()
        {
            var manager = this.QuickActionVisibilityManager.Value;
            if (manager != null)
            {
                if (!manager.IsReadOnly)
                {
                    // Throws if _categories is still null, so this must run after a load.
                    foreach (var category in _categories)
                    {
                        foreach (var childElement in category.Children)
                        {
                            // Only items the user changed are written. Featured items become
                            // Featured, and every other changed item becomes Hidden.
                            if (childElement.AnyChangeMade)
                            {
                                this.QuickActionVisibilityManager.Value.SetVisibility( childElement.Object.QuickAction, childElement.IsFeatured ? QuickActionVisibility.Featured : QuickActionVisibility.Hidden );
                            }
                        }
                    }
                }
            }
        }
    }
}
