/*
 * Gathers the quick-action rules supplied through dependency injection, indexes them by the
 * multicast targets each rule accepts, and answers queries for the actions that apply to a code
 * element. InitializeAsync must finish before GetRules or the target-based queries are used,
 * because it is the only code that fills the per-target index. For a given context,
 * GetEligibleActionsAsync narrows the target's actions by visibility and by the context filter
 * evaluator. GetActionInstancesViewModelAsync then builds instances: featured actions appear
 * directly, and the non-group actions are gathered under one add-aspect group.
 */
using Microsoft.VisualStudio.LanguageServices;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk.Collections;
using PostSharp.Settings;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction
{
    [Immutable]
    [OwnExport]
    public class QuickActionProvider : AsyncInitializedObject
    {
        /// <summary>
        /// Index from target to rules, written only in InitializeAsync; a rule that accepts several
        /// targets is stored once under each of them.
        /// </summary>
        [Reference]
        private readonly MultiDictionary<MulticastTargets, IQuickActionRule> _quickActionsPerTarget = new();

        /// <summary>
        /// Evaluator used by the private IsEligibleAsync; GetActionsAsync ignores it and uses the
        /// evaluator its caller passes in.
        /// </summary>
        [Import(typeof(IQuickActionContextFilterEvaluator))]
        [Reference]
        private IQuickActionContextFilterEvaluator QuickActionContextEvaluator { get; set; }

        /// <summary>
        /// Decides per action whether it is dropped (Hidden) or instantiated up front (Featured).
        /// </summary>
        [Import(typeof(IQuickActionVisibilityManager))]
        private IQuickActionVisibilityManager QuickActionVisibilityManager { get; set; }

        [Import(typeof(IQuickActionRule), ImportCollection = true)]
        [Reference]
        private IReadOnlyList<IQuickActionRule> QuickActionRules { get; set; }

        /// <summary>
        /// Files each rule under every target that it accepts.
        /// </summary>
        protected override async Task InitializeAsync( CancellationToken cancellationToken )
        {
            // Base initialization completes before the rules are indexed.
            await base.InitializeAsync( cancellationToken );

            foreach ( var rule in this.QuickActionRules )
            {
                // The callback runs once for each target the rule enumerates, so a rule that
                // accepts two targets becomes reachable from both keys.
                rule.AcceptableTargets.EnumerateTargets( target => this._quickActionsPerTarget.Add( target, rule ) );
            }
        }

        public IEnumerable<IQuickActionRule> GetRules( MulticastTargets target )
        {
            // The lookup uses the exact target value as the key, and the fallback turns a null
            // lookup result into an empty sequence so callers can always enumerate.
            return _quickActionsPerTarget[target] ?? Enumerable.Empty<IQuickActionRule>();
        }

        /// <summary>
        /// Every imported rule, whatever targets it accepts.
        /// </summary>
        public IReadOnlyList<IQuickActionRule> Rules => QuickActionRules;

        /// <summary>
        /// Gets all <see cref="IQuickAction"/> from the <see cref="IQuickActionRule"/> eligible for the specified <see cref="MulticastTargets"/>
        /// filtered using the specified <paramref name="predicate"/>.
        /// </summary>
        /// <param name="target"><see cref="MulticastTargets"/> to get the <see cref="IQuickAction"/>s for.</param>
        /// <param name="predicate">Predicate to filter the <see cref="IQuickAction"/>s by.</param>
        /// <param name="cancellationToken"><see cref="CancellationToken"/>.</param>
        /// <returns>List of all <see cref="IQuickAction"/> from the <see cref="IQuickActionRule"/> eligible for the specified <see cref="MulticastTargets"/>.</returns>
        public IReadOnlyList<IQuickAction> GetActions( MulticastTargets target, Func<IQuickAction, bool>? predicate, CancellationToken cancellationToken )
        {
            // Results keep rule order, then action order within each rule; cancellation is checked
            // once per rule, and a null predicate keeps every action.
            List<IQuickAction> actions = new List<IQuickAction>();
            foreach ( var diagnostic in GetRules( target ) )
            {
                cancellationToken.ThrowIfCancellationRequested();
                foreach ( var action in diagnostic.Actions )
                {
                    if ( predicate == null || predicate( action ) )
                    {
                        actions.Add( action );
                    }
                }
            }

            return actions;
        }

        /// <summary>
        /// Returns every action of every imported rule, with no target filter.
        /// </summary>
        public IReadOnlyList<IQuickAction> GetActions( CancellationToken cancellationToken )
        {
            return GetActions( predicate: null, cancellationToken );
        }

        /// <summary>
        /// Same loop as the target-based overload, but over all rules instead of the indexed
        /// subset.
        /// </summary>
        public IReadOnlyList<IQuickAction> GetActions( Predicate<IQuickAction>? predicate, CancellationToken cancellationToken )
        {
            List<IQuickAction> actions = new List<IQuickAction>();
            foreach ( var diagnostic in Rules )
            {
                cancellationToken.ThrowIfCancellationRequested();
                foreach ( var action in diagnostic.Actions )
                {
                    if ( predicate == null || predicate( action ) )
                    {
                        actions.Add( action );
                    }
                }
            }

            return actions;
        }

        /// <summary>
        /// Eligibility is decided per rule by the supplied evaluator; visibility is not checked
        /// here, so hidden actions can be returned.
        /// </summary>
        public async ValueTask<List<IQuickAction>> GetActionsAsync(
            IQuickActionContextFilterEvaluator evaluator,
            QuickActionContext context,
            Predicate<IQuickAction>? predicate,
            CancellationToken cancellationToken )
        {
            List<IQuickAction> actions = new List<IQuickAction>();
            foreach ( var diagnostic in GetRules( context.CodeElement.GetMulticastTargets() ) )
            {
                cancellationToken.ThrowIfCancellationRequested();
                if ( await evaluator.IsEligibleAsync( context, diagnostic, cancellationToken ) )
                {
                    foreach ( var action in diagnostic.Actions )
                    {
                        if ( predicate == null || predicate( action ) )
                        {
                            actions.Add( action );
                        }
                    }
                }
            }

            return actions;
        }

        /// <summary>
        /// Checking visibility first skips the asynchronous evaluator for hidden actions; the
        /// evaluator then judges the action's owning rule, not the action itself.
        /// </summary>
        private async ValueTask<bool> IsEligibleAsync( QuickActionContext context, IQuickAction action, CancellationToken cancellationToken )
        {
            cancellationToken.ThrowIfCancellationRequested();
            if ( QuickActionVisibilityManager.GetVisibility( action ) == QuickActionVisibility.Hidden )
            {
                TraceUtility.TraceInformation( "   {0} is hidden. Skipping.", action.GetType().FullName );
                return false;
            }

            return await QuickActionContextEvaluator.IsEligibleAsync( context, action.Rule, cancellationToken );
        }

        public async ValueTask<List<IQuickAction>> GetEligibleActionsAsync(
            QuickActionContext context,
            CancellationToken cancellationToken )
        {
            // Candidates are every action filed under the code element's targets, with no
            // predicate applied.
            var actionCandidates = GetActions( context.CodeElement.GetMulticastTargets(), null, cancellationToken );
            List<IQuickAction> actions = new List<IQuickAction>();
            foreach ( var action in actionCandidates )
            {
                TraceUtility.TraceInformation( "Considering eligibility of action {0}.", action.GetType().FullName );
                // Checks are awaited one at a time, so the result keeps candidate order.
                if ( await IsEligibleAsync( context, action, cancellationToken ) )
                {
                    actions.Add( action );
                }
            }

            return actions;
        }

        public async ValueTask<IEnumerable<IQuickActionInstance>> GetActionInstancesViewModelAsync(
            QuickActionContext context,
            CancellationToken cancellationToken )
        {
            var eligibleActions = await GetEligibleActionsAsync( context, cancellationToken );

            // With no eligible action, neither featured instances nor the add-aspect group are
            // built.
            if ( eligibleActions.Count == 0 )
            {
                TraceUtility.TraceInformation( "  no eligible action" );
                return Enumerable.Empty<IQuickActionInstance>();
            }

            // Only actions whose visibility is Featured are instantiated at this point.
            var featuredActionInstances = await eligibleActions.Where( action => QuickActionVisibilityManager.GetVisibility( action ) == QuickActionVisibility.Featured )
                .CreateInstancesAsync( context, cancellationToken );

            // Children of featured groups are recorded so that actions already shown inside a
            // group count as created.
            HashSet<IQuickActionInstance> groupChildren = new HashSet<IQuickActionInstance>();

            List<IQuickActionInstance> actionList = new List<IQuickActionInstance>();

            foreach ( var instance in featuredActionInstances )
            {
                // A featured action may yield no instance; such entries are skipped and never
                // reach the result.
                if ( instance == null )
                {
                    continue;
                }

                actionList.Add( instance );

                if ( instance is IQuickActionInstanceGroup group )
                {
                    foreach ( var child in group.Children )
                    {
                        groupChildren.Add( child );
                    }
                }
            }

            // When the counts match, every eligible action was featured and no group is needed.
            // For example, three eligible actions with one featured instance give 1 != 3, so the
            // remaining two are considered.
            if ( featuredActionInstances.Count != eligibleActions.Count )
            {
                var otherActions = eligibleActions.Where( action => !action.IsGroup ).ToList();
                // Non-group actions not yet represented, either as a featured instance or as a
                // child of a featured group.
                var otherActionsNotCreated = otherActions.Except( groupChildren.Union( featuredActionInstances ).Select( instance => instance.QuickAction ) );
                if ( otherActionsNotCreated.Any() )
                {
                    // Instances are created for all non-group actions, not only those still
                    // missing.
                    var addAspectInstances = await otherActions.CreateInstancesAsync( context, null, cancellationToken );
                    // Only instances of type QuickActionInstance are kept; instances of any other
                    // type are dropped.
                    addAspectInstances = addAspectInstances.Where( i => i is QuickActionInstance ).ToList();
                    if ( addAspectInstances.Count > 0 )
                    {
                        // The caption reflects whether featured actions already appear above the
                        // group.
                        var captionAttribute = featuredActionInstances.Count > 0 ? "Add another aspect" : "Add aspect";
                        var groupInstance = await new AddAspectAction( addAspectInstances, captionAttribute ).CreateInstanceAsync( context, cancellationToken );
                        actionList.Add( groupInstance );
                    }
                }
            }

            // The count is the non-null featured instances plus at most one add-aspect group.
            TraceUtility.TraceInformation( "  found {0} actions", actionList.Count );

            return actionList;
        }
    }
}
