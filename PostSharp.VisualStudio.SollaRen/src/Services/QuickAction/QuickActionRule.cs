/*
 * Defines quick-action rules that hold actions and filters, and an action that adds an attribute.
 * QuickActionRule keeps the target kinds, declaration characteristics and required packages it was
 * built with. Derived rules register actions and filters through AddAction and AddFilter.
 * AddAction claims an unowned QuickAction for this rule, then calls the OnActionAdded hook.
 * CustomAttributeQuickAction describes an attribute by full name, namespace, short name and
 * argument source text, and CreateInstanceAsync pairs it with a context in a
 * CustomAttributeQuickActionInstance.
 */
using Microsoft.CodeAnalysis;
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Serialization;
using PostSharp.Settings.Utilities;
using PostSharp.Settings.Utilities.ValueTaskConversion;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Services.Dependencies;
using PostSharp.VisualStudio.Abstractions.Utils;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction
{
    [Immutable]
    public abstract partial class QuickActionRule : AsyncInitializedObject, IQuickActionRule
    {
        /// <summary>
        /// Actions returns this collection itself, not a copy, so it shows every action added
        /// through AddAction.
        /// </summary>
        [Child]
        AdvisableCollection<IQuickAction> _quickActions;

        [Child]
        AdvisableCollection<IQuickActionFilter> _filters;

        /// <param name="acceptableTargets">The kinds of declarations the rule applies to.</param>
        /// <param name="acceptableAttributes">The visibilities, scopes and other characteristics of those declarations.</param>
        /// <param name="requiredPackages">The packages a project must reference for the rule to apply.</param>
        protected QuickActionRule( MulticastTargets acceptableTargets, MulticastAttributes acceptableAttributes = MulticastAttributes.All, params PackageSpec[] requiredPackages )
        {
            this._quickActions = new AdvisableCollection<IQuickAction>();
            this._filters = new AdvisableCollection<IQuickActionFilter>();
            this.AcceptableTargets = acceptableTargets;
            // A group of characteristics that the rule leaves empty accepts any of them.
            this.AcceptableAttributes = MulticastAttributesComparer.OverrideMulticastAttributes( acceptableAttributes );
            // The params array is copied into an immutable array, which is empty when no packages
            // are passed.
            this.RequiredPackages = requiredPackages.ToImmutableArray();
        }

        public IList<IQuickAction> Actions => _quickActions;

        public MulticastTargets AcceptableTargets { get; }

        public MulticastAttributes AcceptableAttributes { get; }

        [Reference]
        public ImmutableArray<PackageSpec> RequiredPackages { get; }

        public IList<IQuickActionFilter> Filters => _filters;

        protected void AddFilter(IQuickActionFilter filter)
        {
            _filters.Add(filter);
        }

        protected void AddAction(IQuickAction action)
        {
            _quickActions.Add(action);

            // Only a QuickAction whose Rule is still null is claimed. An action that already
            // belongs to another rule keeps that rule, and other IQuickAction implementations are
            // left as they are.
            if ( action is QuickAction { Rule: null } quickAction )
            {
                quickAction.Rule = this;
            }

            // The hook runs after the action is in the list and its Rule is set, so overrides can
            // rely on both.
            OnActionAdded(action);
        }

        [NotEventHandler]
        protected virtual void OnActionAdded(IQuickAction action)
        {

        }
    }

    [Immutable]
    public abstract class CustomAttributeQuickAction : QuickAction
    {
        /// <summary>
        /// The Id is the short attribute name, so two actions for the same attribute share an Id.
        /// </summary>
        public override string Id => this.AttributeShortName;

        public string AttributeShortName { get; protected init; }

        public string AttributeFullName { get; protected init; }

        public string AttributeNamespace { get; protected init; }

        [Child]
        public ICollection<string> AttributeArguments { get; }

        /// <summary>
        /// An action whose attribute the derived class sets in its constructor.
        /// </summary>
        protected CustomAttributeQuickAction( string caption ) : base( null!, caption )
        {
            // The attribute names stay null until a derived constructor sets them through their
            // init accessors.
            this.AttributeArguments = new List<string>();
        }

        /// <param name="caption">What the light bulb shows.</param>
        /// <param name="attributeFullName">The full name of the attribute that the action adds.</param>
        /// <param name="attributeArguments">The arguments of the attribute, as source code.</param>
        protected CustomAttributeQuickAction( string caption, string attributeFullName, params string[] attributeArguments )
            : base( null!, caption )
        {
            // Only the namespace part of the split is kept. The short name comes from
            // GetTrimmedAttributeName below instead.
            NameUtils.SplitDottedName( attributeFullName, out var attributeNamespace, out _ );
            this.AttributeFullName = attributeFullName;
            this.AttributeNamespace = attributeNamespace;
            this.AttributeShortName = NameUtils.GetTrimmedAttributeName( attributeFullName );
            // ToList copies the arguments, so later changes to the caller's array do not reach
            // this action.
            this.AttributeArguments = attributeArguments.ToList();
        }

        public override ValueTask<IQuickActionInstance> CreateInstanceAsync(QuickActionContext context, CancellationToken cancellationToken)
        {
            // The instance is built synchronously and handed to ToValueTask as the result, and the
            // cancellation token is not checked.
            return new CustomAttributeQuickActionInstance(this, context).ToValueTask<IQuickActionInstance>();
        }

    }
}
