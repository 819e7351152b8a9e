/*
 * Refreshes the two Aspect Explorer trees: an upper tree of the aspect classes gathered from every
 * aspect database of the solution, and a lower tree of the declarations that the class selected in
 * the upper tree affects. UpdateAspectNodesAsync cancels any refresh still in progress, collects
 * the aspect classes and builds the upper tree in a Task.Run task. It then calls
 * PopulateAffectedDeclarationsAsync, which reads the selection the upper builder just set. Each
 * tree's root from before the refresh is handed to its builder as prior state, and
 * _areAspectsAvailable becomes true only after both trees are built.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Effects;
using PostSharp.VisualStudio.Aspects;
using PostSharp.VisualStudio.Package.Services;
using PostSharp.Patterns.Model;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.Services;
using PostSharp.VisualStudio.Abstractions.Services.AspectFramework;
using PostSharp.Settings.ErrorHandling;
using PostSharp.Settings;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.Model;
using PostSharp.Patterns.DynamicAdvising;

// ReSharper disable CoVariantArrayConversion
namespace PostSharp.VisualStudio.Package.View.AspectExplorer
{
#pragma warning disable HAM001
    public sealed partial class AspectExplorerControl
    {
        [Host]
        private async Task UpdateAspectNodesAsync()
        {
            // The new source replaces the shared one and the old one is cancelled, so an earlier
            // refresh still awaiting sees its token cancelled in its database queries and builder
            // tasks.
            var cancellationTokenSource = new CancellationTokenSource();
            this._cancellationTokenSource?.Cancel();
            this._cancellationTokenSource = cancellationTokenSource;

            try
            {
                TraceUtility.TraceInformation( "Refreshing the aspect browser." );
                // Both roots are captured before either tree is rebuilt, because the assignments
                // below overwrite them.
                CodeTreeNodeViewModel? upperState = this._aspectTreeViewModel.Root;
                CodeTreeNodeViewModel? restoreState = this._affectedDeclarationsTreeViewModel.Root;

                if ( this.Solution != null )
                {
                    var cancellationToken = cancellationTokenSource.Token;

                    // All databases are queried at once, and WhenAll yields one collection of
                    // classes per database.
                    var tasks = await Task.WhenAll(
                        this.Solution.AspectDatabases.Select( p =>
                            p.GetAspectClassesAsync( cancellationToken ) ) );

                    // The hash set merges the collections and drops classes reported by more than
                    // one database, so 3 and 2 classes with one in common give 4.
                    var aspectClasses = tasks.SelectMany( c => c ).ToHashSet();

                    if ( aspectClasses.Count > 0 )
                    {
                        CodeTreeViewModelBuilder builder =
                            new CodeTreeViewModelBuilder( this.Solution, this._services.LanguageService,
                                this._aspectTreeViewModel.Grouping, this._aspectTreeViewModel.SortOrder );

                        int maxVisibleNodes = this._aspectTreeViewModel.MaxVisibleNodeCount;

                        (this._aspectTreeViewModel.Root, this._aspectTreeViewModel.SelectedNode) = await await Task.Run(
                            () => builder.PopulateAspectsClassesAsync( aspectClasses, upperState, maxVisibleNodes ),
                            cancellationToken );

                        // This must follow the assignment above, since it reads the SelectedNode
                        // that the upper builder has just set.
                        await this.PopulateAffectedDeclarationsAsync( restoreState, cancellationToken );

                        // If either build throws, execution skips this line and the false
                        // assignment below, so the flag keeps its previous value.
                        this._areAspectsAvailable = true;
                        TraceUtility.TraceInformation( "Refreshing the aspect browser: finished." );
                        return;
                    }
                    else
                    {
                        TraceUtility.TraceInformation( "Nothing updated: the solution does not contain any aspect." );
                    }
                }
                else
                {
                    TraceUtility.TraceInformation( "Nothing updated: solution is null." );
                }

                // Reached only when the solution is null or has no aspect class, because the
                // success path returns early.
                this._areAspectsAvailable = false;
            }
            finally
            {
                // Only a refresh whose source is still the shared one clears the field, so a newer
                // refresh that has replaced it keeps its own.
                if ( this._cancellationTokenSource == cancellationTokenSource )
                {
                    this._cancellationTokenSource = null;
                }
            }
        }

        private async Task PopulateAffectedDeclarationsAsync( CodeTreeNodeViewModel? restoreState, CancellationToken cancellationToken )
        {
            // Clearing first leaves the lower tree empty while it is rebuilt and when the
            // selection is not a type.
            this._affectedDeclarationsTreeViewModel.Root = null;
            var selectedNode = this._aspectTreeViewModel.SelectedNode;

            // Only type nodes, which the builder makes for the aspect classes, carry the declarations
            // that an aspect class affects. Any other selection leaves the tree empty.
            if ( selectedNode is { Kind: DeclarationKind.Type } )
            {
                CodeTreeViewModelBuilder builder =
                new CodeTreeViewModelBuilder( this.Solution, this._services.LanguageService,
                    this._affectedDeclarationsTreeViewModel.Grouping,
                    this._affectedDeclarationsTreeViewModel.SortOrder );

                // Here the token goes both to Task.Run and to the builder itself, which receives
                // the selected type's declarations.
                int maxVisibleNodes = this._affectedDeclarationsTreeViewModel.MaxVisibleNodeCount;

                (this._affectedDeclarationsTreeViewModel.Root, this._affectedDeclarationsTreeViewModel.SelectedNode) = await Task.Run( () =>
                        builder.PopulateAffectedDeclarationsAsync( selectedNode.Declarations, restoreState,
                            maxVisibleNodes, cancellationToken ),
                    cancellationToken );
            }
        }
    }
}
