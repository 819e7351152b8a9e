/*
 * Part of a WPF control that shows aspects in an upper tree and the declarations they affect in a
 * lower tree. It swaps its grid between a row layout and a column layout as the control is
 * resized. Visibility properties for the progress bar, grid and empty-state panels are computed
 * from the refresh, initialization, availability and licensing flags. Licensing, aspect-class and
 * aspect-instance events each start an asynchronous rebuild of the aspect nodes without awaiting
 * it. A new selection in the upper tree clears the lower tree and repopulates it in the
 * background.
 */
using JetBrains.Annotations;
using Metalama.Backstage.Extensibility;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.VisualStudio.PlatformUI;
using PostSharp.Patterns.Caching;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.Options;
using PostSharp.VisualStudio.Abstractions.Services;
using PostSharp.VisualStudio.Abstractions.Services.AspectFramework;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TextManager = Microsoft.VisualStudio.TextManager.Interop;

namespace PostSharp.VisualStudio.Package.View.AspectExplorer
{
    /// <summary>
    /// Interaction logic for AspectExplorerControl.xaml
    /// </summary>
    public sealed partial class AspectExplorerControl : UserControl, IDisposable
    {
        [Reference]
        private CancellationTokenSource? _cancellationTokenSource;

#pragma warning disable CA2213 // Disposable fields should be disposed
        private readonly ImportedServices _services;
#pragma warning restore CA2213 // Disposable fields should be disposed


        /// <summary>
        /// Sets the view model as the tree's data context and copies the tree's actual height into
        /// the view model after every layout pass.
        /// </summary>
        private void BindTreeView( TreeView treeView, CodeTreeViewModel viewModel )
        {
            treeView.DataContext = viewModel;
            // The cast drops the fraction, so an actual height of 123.7 is stored as 123.
            treeView.LayoutUpdated += ( _, _ ) => viewModel.Height = (int) treeView.ActualHeight;
        }

        protected override void OnRenderSizeChanged( SizeChangedInfo sizeInfo )
        {
            // It throws an InvalidOperationException until the control is initialized. Of course, that happens after
            // it's called for the first time. 


            base.OnRenderSizeChanged( sizeInfo );

            // Horizontal needs both a landscape shape and a width over 400: 500x300 switches to
            // horizontal, while 350x200 stays vertical.
            if ( sizeInfo.NewSize.Width > sizeInfo.NewSize.Height && sizeInfo.NewSize.Width > 400 )
            {
                this.SwitchToHorizontalLayout();
            }
            else
            {
                this.SwitchToVerticalLayout();
            }
        }

        /// <summary>
        /// Turns each row into a column of the same size, then moves each child from row index n to
        /// column index n. An empty column collection means the grid is still vertical; otherwise
        /// the call does nothing, so repeated resizes are harmless.
        /// </summary>
        private void SwitchToHorizontalLayout()
        {
            if ( this.grid.ColumnDefinitions.Count == 0 )
            {
                foreach ( RowDefinition row in this.grid.RowDefinitions )
                {
                    this.grid.ColumnDefinitions.Add( new ColumnDefinition() { Width = row.Height } );
                }

                // Rows are cleared only after their heights have been copied into the new columns.
                this.grid.RowDefinitions.Clear();

                foreach ( UIElement child in this.grid.Children )
                {
                    Grid.SetColumn( child, Grid.GetRow( child ) );
                }
            }
        }

        /// <summary>
        /// Mirror of the horizontal switch: each column becomes a row with the same size, and each
        /// child moves from column n to row n.
        /// </summary>
        private void SwitchToVerticalLayout()
        {
            if ( this.grid.RowDefinitions.Count == 0 )
            {
                foreach ( ColumnDefinition column in this.grid.ColumnDefinitions )
                {
                    this.grid.RowDefinitions.Add( new RowDefinition() { Height = column.Width } );
                }

                this.grid.ColumnDefinitions.Clear();

                foreach ( UIElement child in this.grid.Children )
                {
                    Grid.SetRow( child, Grid.GetColumn( child ) );
                }
            }
        }

        /// <summary>
        /// Also counts as refreshing before initialization, so the progress bar shows until then. A
        /// null workspace gives null from ?. and therefore false for that part.
        /// </summary>
        private bool IsRefreshing => this._workspaceInfo?.IsRefreshing == true || !this._isInitialized;

        public Visibility ProgressBarVisibility => this.IsRefreshing ? Visibility.Visible : Visibility.Collapsed;

        public Visibility GridVisibility => this._areAspectsAvailable && this._isLicensed
            ? Visibility.Visible
            : Visibility.Collapsed;

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so the panel is hidden when aspects are available and
        /// licensed, or while refreshing. The progress bar check gives the same result as
        /// IsRefreshing.
        /// </summary>
        public Visibility NoAspectPanelVisibility
            => this._areAspectsAvailable && this._isLicensed || this.IsRefreshing || this.ProgressBarVisibility == Visibility.Visible
                ? Visibility.Collapsed : Visibility.Visible;

        public Visibility NoAspectInstancesVisibility => this.NoAspectInstancesText is not null ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Collects the distinct non-None framework kinds across all targets of all projects, or an
        /// empty set when there is no solution.
        /// </summary>
        private HashSet<AspectFrameworkKind> GetUsedFrameworks()
            => this.Solution?.Projects.SelectMany( p => p.Targets ).Where( t => t.AspectFramework.Kind != AspectFrameworkKind.None )
                  .Select( t => t.AspectFramework.Kind ).ToHashSet() ?? [];

        private void OnInitialized()
        {
            this.InitializeServices();
        }

        private void OnLicensingChanged( object? sender, PropertyChangedEventArgs e )

        {
            // The license flag is updated before the rebuild starts, so the rebuild sees the new
            // value. The returned task is discarded.
            this._isLicensed = this._services.LicensingService.IsLicensed;
            _ = this.UpdateAspectNodesAsync();
        }

        private void SubscribeToSolutionEvents( ISolutionInfo solution )
        {
            solution.AspectClassesChanged += this.OnAspectClassesChanged;
            solution.AspectInstancesChanged += this.OnAspectInstancesChanged;
        }

        /// <summary>
        /// Returns true if either view model was changed. The upper panel's sort order and grouping
        /// are always assigned together whenever either one differs.
        /// </summary>
        private bool ApplyOptions()
        {
            var options = this._services.AspectExplorerOptions;
            var optionsHaveChanged = false;

            if ( this._aspectTreeViewModel.SortOrder != options.UpperPanelSortOrder
                 || this._aspectTreeViewModel.Grouping != options.UpperPanelGrouping )
            {
                this._aspectTreeViewModel.SortOrder = options.UpperPanelSortOrder;
                this._aspectTreeViewModel.Grouping = options.UpperPanelGrouping;
                optionsHaveChanged = true;
            }

            if ( this._affectedDeclarationsTreeViewModel.SortOrder != options.LowerPanelSortOrder )
            {
                this._affectedDeclarationsTreeViewModel.SortOrder = options.LowerPanelSortOrder;
                optionsHaveChanged = true;
            }

            return optionsHaveChanged;
        }

        [Reference]
        internal CodeTreeNodeViewModel? SelectedNode { get; private set; }

        private void OnAspectClassesChanged( string assemblyName )
        {
            // The assembly name is ignored and the whole tree is rebuilt, run through the
            // control's Dispatcher.
            _ = this.Dispatcher.RunAsync( this.UpdateAspectNodesAsync );
        }

        private void OnAspectInstancesChanged( string assemblyName )
        {
            _ = this.Dispatcher.RunAsync( this.UpdateAspectNodesAsync );
        }

        private void OnUpperTreeViewSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            try
            {
                // The current lower root is kept so it can be passed to the repopulation, then the
                // lower tree is cleared before the new selection is applied.
                var currentMetadata = this._affectedDeclarationsTreeViewModel.Root;
                this._affectedDeclarationsTreeViewModel.Root = null;

                this.SelectedNode = this._aspectTreeViewModel.SelectedNode = (CodeTreeNodeViewModel?) e.NewValue;
                this.modificationsListBox.Items.Clear();
                this.OnSelectionChanged();

                // Runs in the background and can be cancelled by the application-closing token.
                // Only failures raised before its first await reach the catch below.
                _ = this.PopulateAffectedDeclarationsAsync(
                    currentMetadata,
                    PostSharp.Settings.ApplicationClosingCancellation.Token );
            }
            catch (Exception ex)
            {
                // Logs the error so it does not escape the selection event handler.
                this._services.Logger.Error?.Log($"An error occured while updating the lower part of the window: {ex}");
            }
        }
    }
}
