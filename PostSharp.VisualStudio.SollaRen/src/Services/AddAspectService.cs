/*
 * Runs an "add aspect" command at the caret of a text view. CanAddAspectToCaretPosition is the
 * cheap check, and AddAspectToCaretPositionAsync does the work. It builds a quick-action context
 * through the imported factory, asks the imported provider for eligible actions, and wraps their
 * instances in one AddAspectAction, which it invokes. If no context can be built or no action
 * applies, it shows an info message box instead.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Utils;
using PostSharp.VisualStudio.SollaRen.Services.QuickAction;
using PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.SollaRen.Services
{
    [Aggregatable, Immutable]
    [OwnExport( typeof(IAddAspectService) )]
    internal class AddAspectService : IAddAspectService
    {
        [Import]
        private AsyncRef<QuickActionProvider> QuickActionProvider { get; set; }

        [Import]
        private AsyncRef<RoslynContextFactory> ContextFactory { get; set; }

        public bool CanAddAspectToCaretPosition(Microsoft.VisualStudio.Text.Editor.IWpfTextView view, RoslynDocumentInfo documentContext)
        {
            // Returns false while the factory import is not yet available, rather than reading
            // Value.
            if (!this.ContextFactory.IsAvailable)
            {
                return false;
            }

            return this.ContextFactory.Value.CanCreateForCurrentCaretPosition(view, documentContext);
        }

        public async Task<QuickActionContext> CreateQuickActionContextAsync(
            Microsoft.VisualStudio.Text.Editor.IWpfTextView view,
            RoslynDocumentInfo documentContext,
            QuickActionEvaluationCache cache,
            CancellationToken cancellationToken)
        {
            // Passes the factory's result through unchanged; AddAspectToCaretPositionAsync handles
            // a null context.
            return await this.ContextFactory.Value.CreateForCurrentCaretPositionAsync(view, documentContext, cache, cancellationToken);
        }

        public async Task AddAspectToCaretPositionAsync(
            Microsoft.VisualStudio.Text.Editor.IWpfTextView view,
            RoslynDocumentInfo documentContext,
            CancellationToken cancellationToken)
        {
            // The cache exists only for this one command and is disposed when the block ends,
            // after the actions have run.
            using (var cache = new QuickActionEvaluationCache(nameof(AddAspectService)))
            {
                var context = await this.CreateQuickActionContextAsync(view, documentContext, cache, cancellationToken);
                if (context == null)
                {
                    VsMessageBox.ShowInfo(
                        "Cannot add aspect",
                        "Something went wrong. PostSharp cannot add aspect for current caret position. Please, could you try to add the aspect again?");
                    return;
                }

                List<IQuickActionInstance> eligibleActions = new List<IQuickActionInstance>();

                var quickActionProvider = this.QuickActionProvider;

                // The first await resolves the provider import; the second gets its eligible
                // actions for the context.
                var topLevelActions = await (await quickActionProvider.GetValueAsync(cancellationToken)).GetEligibleActionsAsync(context, cancellationToken);
                foreach (var topLevelAction in topLevelActions)
                {
                    // Group entries are skipped, so only standalone actions are turned into
                    // instances.
                    if (topLevelAction.IsGroup)
                    {
                        continue;
                    }

                    var actionInstance = await topLevelAction.CreateInstanceAsync(context, cancellationToken);
                    eligibleActions.Add(actionInstance);
                }

                if (eligibleActions.Count > 0)
                {
                    // All instances are combined under a single action titled "Add Aspect", which
                    // is created and invoked once.
                    var addAspectAction = new AddAspectAction(eligibleActions, "Add Aspect");
                    var actionInstance = await addAspectAction.CreateInstanceAsync(context, cancellationToken);
                    await actionInstance.InvokeAsync(cancellationToken);
                }
                else
                {
                    // Also shown when every top-level action was a group, since that leaves the
                    // list empty.
                    VsMessageBox.ShowInfo(
                        "No applicable aspect",
                        "No aspect is applicable on current caret position.");
                }
            }
        }
    }
}
