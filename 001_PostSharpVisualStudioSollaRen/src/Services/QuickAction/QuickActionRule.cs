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
using PostSharp.VisualStudio.Abstractions.Projects;
using PostSharp.VisualStudio.Abstractions.Services.Dependencies;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction
{
    /// <summary>
    /// Marked [Immutable] under PostSharp Patterns, so state may change only while the object is
    /// being built; AddFilter and AddAction are protected for that reason.
    /// </summary>
    [Immutable]
    public abstract class QuickActionRule : AsyncInitializedObject, IQuickActionRule
    {
        [Child]
        AdvisableCollection<IQuickAction> _quickActions;

        [Child]
        AdvisableCollection<IQuickActionFilter> _filters;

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
            // The action is stored before OnActionAdded runs, so an override already finds it in
            // Actions.
            _quickActions.Add(action);
            OnActionAdded(action);
        }

        /// <summary>
        /// [NotEventHandler] keeps the threading model from treating this On-prefixed method as an
        /// event handler.
        /// </summary>
        [NotEventHandler]
        protected virtual void OnActionAdded(IQuickAction action)
        {

        }
    }

    [Immutable]
    public abstract class CustomAttributeQuickAction : QuickAction
    {
        /// <summary>
        /// Id is the attribute's short name, so two actions for the same short name share an Id.
        /// </summary>
        public override string Id => this.AttributeShortName;

        public string AttributeShortName { get; }

        public string AttributeFullName { get; }

        public string AttributeNamespace { get; }

        /// <summary>
        /// [Child] makes the argument collection part of this immutable object's state, so it
        /// freezes with it.
        /// </summary>
        [Child]
        public ICollection<string> AttributeArguments { get; }

        public override ValueTask<IQuickActionInstance> CreateInstanceAsync(QuickActionContext context, CancellationToken cancellationToken)
        {
            // The instance is built synchronously and wrapped in a completed ValueTask.
            return new CustomAttributeQuickActionInstance(this, context).ToValueTask<IQuickActionInstance>();
        }

    }
}
