/*
 * Handles mouse and selection events for the control's two tree views and fills the modifications
 * list. Selecting a node in the lower tree lists its effect descriptions in sorted order, then
 * adds one clickable link per command. A right-click selects the item under the pointer and then
 * asks the IDE service for a context menu. A double-click navigates to the first declaration of
 * the selected node. Selection changes are announced through SelectionChanged, and Dispose
 * detaches the solution and workspace handlers.
 */
using JetBrains.Annotations;
using Microsoft;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Threading;
using Microsoft.VisualStudio.Utilities;
using PostSharp.Extensibility;
using PostSharp.Patterns.Caching;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.Settings.Abstractions;
using PostSharp.Settings.ErrorHandling;
using PostSharp.Settings.Utilities;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.Services;
using PostSharp.VisualStudio.Abstractions.Services.AspectFramework;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace PostSharp.VisualStudio.Package.View.AspectExplorer;

/// <summary>
/// Interaction logic for AspectExplorerControl.xaml
/// </summary>
public sealed partial class AspectExplorerControl : UserControl, IDisposable
{
    private void OnLowerTreeViewSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> eventArgs)
    {
        // The new node is stored both on the control and on the lower tree's view model; a null
        // NewValue casts to null, while a value of any other type would throw.
        SelectedNode =
            _affectedDeclarationsTreeViewModel.SelectedNode = (CodeTreeNodeViewModel)eventArgs.NewValue;

        var modificationItems = this.modificationsListBox.Items;

        // Cleared on every selection change, so the list stays empty when no upper-tree node is
        // selected or the lower node has no effects.
        modificationItems.Clear();

        if (_aspectTreeViewModel.SelectedNode != null)
        {
            if (SelectedNode?.Effects != null)
            {

                // The set drops repeated descriptions, so two effects with the same text appear
                // once.
                HashSet<string> aspectEffects = new HashSet<string>();

                // Keyed by command Key, so a later command with the same key replaces the earlier
                // one and only one link per key is shown.
                Dictionary<string, ITransformationCommand> commands = new();

                // Create the collection of modification candidates.
                foreach (object effect in SelectedNode.Effects)
                {
                    switch (effect)
                    {
                        case string s:
                            aspectEffects.Add(s);
                            break;

                        // A transformation whose aspect class is one of the selected node's own
                        // declarations is not listed; if it also implements
                        // ITransformationCommand, the next case still takes it. Effects of other
                        // types are ignored.
                        case IAspectTransformation transformation when !SelectedNode.Declarations.Contains(transformation.AspectClass):
                            aspectEffects.Add(transformation.Description);
                            break;

                        case ITransformationCommand command:
                            commands[command.Key] = command;
                            break;
                    }
                }

                // Populate items of the modifications list.
                foreach (string modification in aspectEffects.OrderBy(e => e))
                {
                    modificationItems.Add(modification);
                }

                // The blank entry separates the text entries from the links and is added only when
                // both are present.
                if (modificationItems.Count > 0 && commands.Any())
                {
                    // Add a separetor.
                    modificationItems.Add(string.Empty);
                }

                foreach (var command in commands.OrderBy(p => p.Key).Select(p => p.Value))
                {
                    Hyperlink link = new()
                    {
                        Inlines =
                        {
                            command.Description
                        }
                    };

                    // The handler is async void, so an exception escaping it could not be observed
                    // by the caller; it is caught and passed to ExceptionHandler instead.
                    link.Click +=
                        async (clickSender, e) =>
                        {
                            try
                            {
                                await command.ExecuteAsync();
                            }
                            catch (Exception exception)
                            {
                                ExceptionHandler.OnException(exception);
                            }
                        };

                    modificationItems.Add(link);
                }
            }
        }

        // Raised even when the list stayed empty.
        this.OnSelectionChanged();
    }

    // Opens the context menu associated to an element that was clicked.
    private void OnUpperTreeViewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        this.OpenContextMenu(ContextMenuId.AspectNode, e);
    }

    private void OnLowerTreeViewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        this.OpenContextMenu(ContextMenuId.AspectEffectNode, e);
    }

    private void OpenContextMenu(ContextMenuId menuId, MouseButtonEventArgs e)
    {
        // The item under the pointer is selected first so that the menu applies to the clicked
        // node rather than to the previous selection.
        this.UpdateSelectedNode(e.OriginalSource);

        // Without initialized services no menu is shown; the returned task is not awaited.
        if (this._services.IsInitialized)
        {
            // The click position is taken relative to this control and then converted to screen
            // coordinates for the menu.
            this._services.IdeService.ShowContextMenuAsync(menuId, this.PointToScreen(e.GetPosition(this)), ApplicationClosingCancellation.Token);
        }
    }


    private void OnUpperTreeViewMouseDoubleClicked(object sender, MouseButtonEventArgs e)
    {
        CodeTreeNodeViewModel node = this._aspectTreeViewModel.SelectedNode;

        if (node != null)
        {
            var declarations = node.Declarations;

            if (declarations != null && declarations.Count > 0)
            {
                // Only the first declaration is used, and the navigation task is discarded without
                // being awaited.
                _ = this.NavigateToAsync(node.Declarations.First());
            }
        }
    }

    private void OnLowerTreeViewMouseDoubleClicked(object sender, MouseButtonEventArgs e)
    {
        CodeTreeNodeViewModel node = this._affectedDeclarationsTreeViewModel.SelectedNode;

        if (node != null)
        {
            var declarations = node.Declarations;

            if (declarations != null && declarations.Count > 0)
            {
                // Same as the upper tree, but reads the lower tree view model's selection.
                _ = this.NavigateToAsync(node.Declarations.First());
            }
        }
    }

    /// <summary>
    /// Occurs when the current selection changes.
    /// </summary>
    public event Action SelectionChanged;

    [NotEventHandler]
    private void OnSelectionChanged()
    {
        this.SelectionChanged?.Invoke();
    }

    /// <summary>
    /// Updates the <see cref="SelectedNode"/> property based on an identifier of the currently selected element
    /// (because the selected element may be not a node).
    /// </summary>
    private void UpdateSelectedNode(object selectedElement)
    {
        var node = FindAncestorOrSelf<TreeViewItem>(selectedElement);

        if (node != null)
        {
            // the element has been selected
            node.IsSelected = true;

            // ... and a node has been found
            CodeTreeNodeViewModel newSelectedNode = (CodeTreeNodeViewModel)node.DataContext;
            // The event fires only when the node actually changes by reference, so clicking the
            // already selected item raises nothing.
            if (!ReferenceEquals(this.SelectedNode, newSelectedNode))
            {
                this.SelectedNode = newSelectedNode;
                this.OnSelectionChanged();
            }
        }
    }

    internal Task NavigateToAsync(DeclarationInfo declaration)
    {
        // Usage is reported on every call, before the navigation starts.
        SettingsServices.Instance.MetricsUtilities.ReportFeatureUsage("PostSharpExplorer.GoToDeclaration");
        return this._services.CodeLocationService.GoToDeclarationAsync(declaration, ApplicationClosingCancellation.Token);
    }

    private void OnInitializeTaskCompleted(Task task)
    {
        this.OnInitialized();
    }

    /// <summary>
    /// Finds the nearest T at or above the element, or returns null for any other element type.
    /// </summary>
    private static T FindAncestorOrSelf<T>(object element)
        where T : DependencyObject
    {
        switch (element)
        {
            case FrameworkElement frameworkElement:
                return frameworkElement.FindAncestorOrSelf<T>();

            case FrameworkContentElement frameworkContentElement:
                // Content elements such as hyperlink text are not visuals, so logical parents are
                // followed until the first FrameworkElement, and the search continues from there.
                for (DependencyObject current = frameworkContentElement; current != null; current = LogicalTreeHelper.GetParent(current))
                {
                    if (current is FrameworkElement frameworkElement2)
                    {
                        return frameworkElement2.FindAncestorOrSelf<T>();
                    }
                }

                break;
        }

        return null;
    }

    public void Dispose()
    {
        // Solution may be null, in which case no handlers are removed from it.
        if (this.Solution != null)
        {
            this.Solution.AspectClassesChanged -= this.OnAspectClassesChanged;
            this.Solution.AspectInstancesChanged -= this.OnAspectInstancesChanged;
        }

        // The workspace handler is removed only when the services are initialized.
        if (this._services.IsInitialized)
        {
            this._services.WorkspaceInfo.SolutionUpdated -= this.OnSolutionUpdated;
        }
    }
}
