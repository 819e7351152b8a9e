/*
 * Runs the Aspect Explorer control: the upper tree lists aspects in flat grouping, and the lower
 * tree lists the declarations affected by the selected aspect, grouped by declaration kind and
 * project. The constructor builds and binds both tree view-models. Once the imported services
 * finish initializing, it schedules OnInitialized on the UI synchronization context.
 * InitializeServices subscribes to licensing, options and workspace events, and solution, options
 * and assembly changes all lead to UpdateAspectNodesAsync. The message methods read
 * _isInitialized, _isLicensed and _areAspectsAvailable to choose a status text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.Services;
using PostSharp.VisualStudio.Abstractions.Services.AspectFramework;

namespace PostSharp.VisualStudio.Package.View.AspectExplorer
{
    public sealed partial class AspectExplorerControl : UserControl
    {
        // This is the view-model of the upper part, i.e. the one bound to the aspect tree view.

        [Child]
        private CodeTreeViewModel _aspectTreeViewModel = new CodeTreeViewModel { Grouping = Abstractions.Options.CodeGrouping.Flat };

        // This is the view-model of the lower part, i.e. the one bound to the affected declarations tree view.

        [Child]
        private CodeTreeViewModel _affectedDeclarationsTreeViewModel = new CodeTreeViewModel()
        {
            Grouping = Abstractions.Options.CodeGrouping.DeclarationKindProject
        };

        /// <summary>
        /// Set true only at the end of InitializeServices; until then the status message reports
        /// initializing whatever the other state is.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// Copied from the licensing service in InitializeServices, after the first refresh has
        /// been started.
        /// </summary>
        private bool _isLicensed;

        [Reference]
        private IWorkspaceInfo? _workspaceInfo;

        /// <summary>
        /// When false, GetAspectStatusMessage picks a "no aspect" message worded for the frameworks
        /// the solution uses.
        /// </summary>
        private bool _areAspectsAvailable;

        private CodeTreeNodeViewModel? SelectedTreeNode;

        private ISolutionInfo? GetSolutionInfo()
        {
            return this._workspaceInfo?.Solution;
        }

        private string GetWorkspaceStatusReason()
        {
            // Falls back to the fixed text both when no workspace is set and when the workspace
            // has no RefreshingReason.
            return this._workspaceInfo?.RefreshingReason ?? "Workspace not loaded.";
        }

        private string GetAspectStatusMessage()
        {
            // The checks run in priority order and the first one that fails decides the message.
            // For example, an initialized, licensed, idle solution that uses only Metalama and has
            // no aspects gets the Metalama wording. An empty string means there is no problem to
            // report.
            if (!this._isInitialized)
            {
                return "Aspect Explorer is initializing.";
            }

            if (!this._isLicensed)
            {
                return "Aspect Explorer requires a registered license.";
            }

            if (this.IsRefreshing)
            {
                return "Aspect Explorer is refreshing.";
            }

            if (this.Solution == null)
            {
                return "No solution has been opened.";
            }

            var usedFrameworks = this.GetUsedFrameworks();

            if (usedFrameworks.Count == 0)
            {
                return "No project in the solution uses Metalama or PostSharp.";
            }

            if (!this._areAspectsAvailable)
            {
                // PostSharp is tested first, so a solution using both frameworks gets the
                // PostSharp wording.
                if (usedFrameworks.Contains(AspectFrameworkKind.PostSharp))
                {
                    return "There is no aspect in the current solution, or the projects have not been built.";
                }

                if (usedFrameworks.Contains(AspectFrameworkKind.Metalama))
                {
                    return "There is no aspect in the current solution, the solution is still initializing, or you didn't open any file in the editor yet.";
                }

                return "There is no aspect in the current solution, or the project have not been built.";
            }

            return "";
        }

        private string? GetAffectedDeclarationsMessage()
        {
            var selectedNode = this._aspectTreeViewModel.SelectedNode;

            // Namespace, project and solution nodes, or no selection at all, count as no aspect
            // being selected.
            if (selectedNode == null
                || selectedNode.Kind == DeclarationKind.Namespace
                || selectedNode.Kind == DeclarationKind.Project
                || selectedNode.Kind == DeclarationKind.Solution)
            {
                return "Select an aspect to see the code it affects.";
            }

            var root = this._affectedDeclarationsTreeViewModel.Root;

            // A null root falls through to null. Only a populated root with no children reports
            // that the aspect is unused.
            if (root != null && !root.Children.Any())
            {
                return "The aspect " + this._aspectTreeViewModel.SelectedNode.ShortName + " is not used in this solution.";
            }

            // Null means there is no message: the lower tree has declarations to show.
            return null;
        }

        private ICollection<DeclarationInfo> GetSelectedDeclarations()
        {
            // Returns an empty array instead of null when nothing is selected, so callers can
            // enumerate the result directly.
            return this.SelectedNode?.Declarations ?? Array.Empty<DeclarationInfo>();
        }

        private CodeTreeNodeViewModel? GetSelectedTreeNode()
        {
            return this.SelectedTreeNode;
        }

        private void SetSelectedTreeNode(CodeTreeNodeViewModel? value)
        {
            this.SelectedTreeNode = value;
        }

        public AspectExplorerControl()
        {
            this._services = new ImportedServices();
            this.InitializeAspects();

            this.InitializeComponent();
            this._affectedDeclarationsTreeViewModel.Grouping = Abstractions.Options.CodeGrouping.DeclarationKindProject;

            BindTreeView(this.upperTreeView, this._aspectTreeViewModel);
            BindTreeView(this.lowerTreeView, this._affectedDeclarationsTreeViewModel);

            // Bindings in the control's markup resolve against the control's own members.
            this.DataContext = this;

            // The continuation runs on the synchronization context that built the control. Plain
            // ContinueWith fires whether the wait completed, faulted or was cancelled by
            // application closing.
            this._services.WhenInitializedAsync(Settings.ApplicationClosingCancellation.Token)
                .ContinueWith(_ => this.OnInitialized(), TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void InitializeServices()
        {
            ((INotifyPropertyChanged)this._services.LicensingService).PropertyChanged += this.OnLicensingChanged;
            this._services.AspectExplorerOptions.Changed += this.OnOptionsChanged;
            this._services.WorkspaceInfo.SolutionUpdated += this.OnSolutionUpdated;
            // Kept so the status helpers and OnWorkspaceInfoPropertyChanged can read the workspace
            // later.
            this._workspaceInfo = this._services.WorkspaceInfo;

            // We need to subscribe to events.
            if (this._workspaceInfo.Solution is {} solution)
            {
                // If a solution is already loaded, its events are subscribed now. Otherwise
                // subscription waits until a workspace property change exposes one.
                this.SubscribeToSolutionEvents(solution);
            }
            else
            {
                ((INotifyPropertyChanged)this._workspaceInfo).PropertyChanged += this.OnWorkspaceInfoPropertyChanged;
            }
          
            // The refresh is started but not awaited, so _isInitialized becomes true while it may
            // still be running.
            this.ApplyOptions();
            this.UpdateAspectNodesAsync();
            this._isInitialized = true;
            this._isLicensed = this._services.LicensingService.IsLicensed;
        }

        private void OnWorkspaceInfoPropertyChanged( object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Any property change triggers this check. Once Solution is non-null, the handler
            // subscribes and detaches itself, so solution events are hooked only once.
            if (this._workspaceInfo.Solution is { } solution)
            {
                this.SubscribeToSolutionEvents(solution);
                ((INotifyPropertyChanged)this._workspaceInfo).PropertyChanged -= this.OnWorkspaceInfoPropertyChanged;
            }
        }

        private void OnOptionsChanged(object? sender, EventArgs e)
        {
            // The aspect tree is rebuilt only when ApplyOptions returns true.
            if (this.ApplyOptions())
            {
                this.UpdateAspectNodesAsync();
            }
        }

        private void OnSolutionUpdated(object? sender, EventArgs e)
        {
            this.UpdateAspectNodesAsync();
        }

        /// <summary>
        /// The assembly name is ignored; any load or unload triggers a full refresh of the aspect
        /// nodes.
        /// </summary>
        private void OnAssemblyLoaded(string assemblyName)
        {
            this.UpdateAspectNodesAsync();
        }

        private void OnAssemblyUnloaded(string assemblyName)
        {
            this.UpdateAspectNodesAsync();
        }
    }
}
