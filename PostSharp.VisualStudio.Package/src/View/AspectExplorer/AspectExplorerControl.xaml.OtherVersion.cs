// The members of AspectExplorerControl.xaml.cs from another version of the control, for which the built files
// have a fuller member of the same name (in AspectExplorerControl.cs and AspectExplorerControl.State.cs) or a
// refresh that replaces it (UpdateAspectNodesAsync). This file stays out of the build; see the README.
namespace PostSharp.VisualStudio.Package.View.AspectExplorer
{
    public sealed partial class AspectExplorerControl
    {
        /// <summary>
        /// The selection is not stored here; both accessors delegate to the selected-tree-node
        /// helpers.
        /// </summary>
        private CodeTreeNodeViewModel SelectedNode
        {
            get => this.GetSelectedTreeNode();
            set => this.SetSelectedTreeNode( value );
        }

        /// <summary>
        /// Null when no solution is open; InternalRefreshAsync then shows the no-solution message.
        /// </summary>
        private ISolutionInfo? Solution => this._services.VisualStudio.ActiveSolution;

        /// <summary>
        /// Prefers the workspace's own reason and falls back to the generic refreshing text while
        /// no workspace has been loaded, since only InternalRefreshAsync sets _workspaceInfo.
        /// </summary>
        public string RefreshingReason => this._workspaceInfo?.RefreshingReason ??
                                          PostSharpPackageResources.WorkspaceMessageRefreshingAspectExplorer;

        /// <summary>
        /// Set when nothing can be listed at all: no license, no solution, no PostSharp or Metalama
        /// project, or no usable aspect classes; null when aspects are available.
        /// </summary>
        [SafeForDependencyAnalysis]
        public string? NoAspectText { get; private set; }

        /// <summary>
        /// Set only when aspect classes exist but none is applied in the solution; every other
        /// branch of InternalRefreshAsync clears it.
        /// </summary>
        [SafeForDependencyAnalysis]
        public string? NoAspectInstancesText { get; private set; }

        /// <summary>
        /// Workspace, option and solution changes all run the same refresh, posted to the control's
        /// dispatcher so it runs on the UI thread; the returned task is discarded.
        /// </summary>
        private void OnWorkspaceInfoPropertyChanged( object? sender, PropertyChangedEventArgs e )
        {
            _ = this.Dispatcher.RunAsync( this.InternalRefreshAsync );
        }

        private void OnOptionsChanged( object? sender, EventArgs e )
        {
            _ = this.Dispatcher.RunAsync( this.InternalRefreshAsync );
        }

        /// <summary>
        /// Starts as an empty array rather than null.
        /// </summary>
        [SafeForDependencyAnalysis]
        public ICollection<DeclarationInfo> SelectedDeclarations { get; private set; } = Array.Empty<DeclarationInfo>();

        private void OnSolutionUpdated( object? sender, EventArgs e )
        {
            _ = this.Dispatcher.RunAsync( this.InternalRefreshAsync );
        }

        /// <summary>
        /// Checks cases in order (license, solution, project types, then workspace state) and sets
        /// either a message or new trees for the first that matches. A non-null, uncancelled
        /// _cancellationTokenSource marks a refresh in progress; it returns to null only after a
        /// full refresh of a solution with a supported project.
        /// </summary>
        private async Task InternalRefreshAsync()
        {
            // Set before the reentrancy check, so even a skipped call marks the control as
            // initialized.
            this._isInitialized = true;

            // A call arriving while an earlier one is suspended at the workspace await returns at
            // once instead of starting a second refresh.
            if ( this._cancellationTokenSource != null && !this._cancellationTokenSource.Token.IsCancellationRequested )
            {
                // We are reentering. Do nothing.
                return;
            }

            try
            {
                this._cancellationTokenSource = new CancellationTokenSource();

                // Licensing is checked first, so an unlicensed user sees only the license message
                // whatever the solution holds.
                if ( !this._services.LicensingService.IsLicensed )
                {
                    NoAspectText = PostSharpPackageResources.AspectExplorerMessageNoLicense;
                    NoAspectInstancesText = null;
                }
                else if ( this.Solution == null )
                {
                    NoAspectText = PostSharpPackageResources.AspectExplorerMessageNoSolution;
                    NoAspectInstancesText = null;
                }
                else
                {
                    var projectTypes = this.Solution.GetProjectTypes();

                    // Only a solution with at least one PostSharp or Metalama project loads a
                    // workspace; any other gets the no-project message below.
                    if ( projectTypes.Contains( ProjectType.Postsharp ) || projectTypes.Contains( ProjectType.Metalama ) )
                    {
                        var workspace = await this.Solution.GetWorkspaceAsync();

                        // Checked after the await so that a cancelled refresh leaves the previous
                        // workspace and trees untouched.
                        if ( this._cancellationTokenSource.IsCancellationRequested )
                        {
                            return;
                        }

                        // Manage the events.
                        if ( this._workspaceInfo != null )
                        {
                            // Removing the handler before adding it means a workspace returned
                            // again by a later refresh ends up with one handler, not two.
                            this._workspaceInfo.PropertyChanged -= this.OnWorkspaceInfoPropertyChanged;
                        }

                        this._workspaceInfo = workspace;
                        workspace.PropertyChanged += this.OnWorkspaceInfoPropertyChanged;
                        this.SubscribeToSolutionEvents( workspace.Solution );

                        if ( workspace.RefreshType == RefreshType.Specific )
                        {
                            // The loading was not intended to be visible to the user, for example for just updating
                            // options in this window. Do not change the view.
                            this.ApplyOptions();

                            return;
                        }
                        else if ( workspace.IsRefreshing )
                        {
                            // While the workspace is still refreshing, the view is left as it is.
                            return;
                        }

                        // Fill information.
                        if ( !workspace.Solution.AspectInstances.Any() )
                        {
                            // Both trees are cleared when nothing is applied; the message below
                            // then tells whether aspects exist but are unused.
                            this._aspectTreeViewModel.Root = null;
                            this._affectedDeclarationsTreeViewModel.Root = null;

                            // For example, when aspect classes are found but the frameworks the
                            // solution uses share none with the supported ones, the no-aspect
                            // message is still shown.
                            if ( !workspace.Solution.AspectClasses.Any()
                                 || !this.GetUsedFrameworks().Intersect( this._services.AspectFrameworkDiscoveryService.SupportedFrameworks ).Any() )
                            {
                                this.NoAspectText = PostSharpPackageResources.AspectExplorerMessageNoAspect;
                                this.NoAspectInstancesText = null;
                                this._areAspectsAvailable = false;
                            }
                            else
                            {
                                this.NoAspectText = null;
                                this.NoAspectInstancesText = PostSharpPackageResources.AspectExplorerMessageNoAspectInstanceInSolution;
                                this._areAspectsAvailable = true;
                            }
                        }
                        else
                        {
                            this.NoAspectText = null;
                            this.NoAspectInstancesText = null;
                            this._areAspectsAvailable = true;

                            // The old selection is cleared before the root is replaced, so no node
                            // of the old tree stays marked selected.
                            var selectedNode = this._aspectTreeViewModel.Root?.GetSelectedNode();

                            if ( selectedNode != null )
                            {
                                selectedNode.IsSelected = false;
                            }

                            // The aspect tree is always rebuilt grouped by aspect and sorted by
                            // key.
                            this._aspectTreeViewModel.Grouping = AspectGrouping.ByAspect;
                            this._aspectTreeViewModel.SortOrder = AspectTreeSortOrder.BySortKey;
                            this._aspectTreeViewModel.Root = new AspectRootNodeViewModel( this._aspectTreeViewModel );
                            this._aspectTreeViewModel.Root.IsExpanded = true;
                        }

                        this._affectedDeclarationsTreeViewModel.Grouping = AspectGrouping.None;
                        this._affectedDeclarationsTreeViewModel.SortOrder = AspectTreeSortOrder.BySortKey;

                        // The affected-declarations tree gets a fresh root only if it already had
                        // one; when it was cleared above, it stays empty.
                        if ( this._affectedDeclarationsTreeViewModel.Root != null )
                        {
                            this._affectedDeclarationsTreeViewModel.Root = new CodeRootNodeViewModel( this._affectedDeclarationsTreeViewModel );
                        }

                        // Clearing the source lets the next refresh pass the reentrancy check.
                        this._cancellationTokenSource = null;
                    }
                    else
                    {
                        this.NoAspectText = PostSharpPackageResources.AspectExplorerMessageNoPostSharpProject;
                        this.NoAspectInstancesText = null;
                    }
                }
            }
            catch ( Exception ex )
            {
                // A failure is logged, reported to the work status as failed, and both trees are
                // cleared.
                this._services.Logger.Error?.Log( $"An error occured while filling the Aspect Details: {ex}" );

                try
                {
                    _ = this._services.WorkStatus.ReportEvent( Source.AspectExplorer, WorkStatus.Status.Failed );
                    this._aspectTreeViewModel.Root = null;
                    this._affectedDeclarationsTreeViewModel.Root = null;
                }
                catch ( Exception ex2 )
                {
                    // A failure while resetting is only logged, so the handler itself does not
                    // throw.
                    this._services.Logger.Error?.Log( $"An error occured while resetting the Aspect Details: {ex2}" );
                }
            }
        }
    }
}
