/*
 * Defines a quick-action rule for classes that offers a single action, which applies
 * PostSharp.Patterns.Model.AggregatableAttribute. Both the rule and its nested action carry an
 * aggregatable aspect and an immutable aspect, and the rule also carries an
 * async-initialized-object aspect. Each overridden hook forwards to one of these aspect instances.
 * InitializeAspectInstances creates the instances and gives them delegates to this object's own
 * and base members, so calls pass from object to aspect and back. Location bindings let the
 * aspects reach the aggregatableAttributes list and the provider collection, and the provider
 * property obtains that collection through an import aspect.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Internals;
using PostSharp.ImplementationDetails;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Reflection;
using PostSharp.Settings.Utilities.ValueTaskConversion;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Domain;

/// <summary>
/// Exported under the IQuickActionRule contract through System.Composition and marked Shared, so
/// importers receive one composed instance; OwnExport names the same contract type as well.
/// </summary>
[Immutable]
[System.Composition.Export( typeof(IQuickActionRule) )]
[System.Composition.Shared]
[OwnExport( typeof(IQuickActionRule) )]
internal sealed class ActionRuleAggregatableActionDiagnosticActionRule : CustomAttributeQuickActionRule
{
    /// <summary>
    /// Restricts the rule to classes, with every multicast attribute allowed, and requires the
    /// Model50Package package.
    /// </summary>
    public ActionRuleAggregatableActionDiagnosticActionRule()
        : base( PostSharp.Extensibility.MulticastTargets.Class, PostSharp.Extensibility.MulticastAttributes.All, PostSharpPackages.Model50Package )
    {
        // The rule's only action; further actions would need their own AddAction calls.
        this.AddAction( new AggregatableAction() );
    }

    /// <summary>
    /// Backing store for AggregatableAttributeProviders; the property getter does not read this
    /// directly but goes through the import aspect and AggregatableAttributeProvidersBinding.
    /// </summary>
    private IReadOnlyList<AggregatableAttributeQuickActionDiagnosticActionRule> aggregatableAttributeProviders;
    /// <summary>
    /// Backing store for the child property AggregatableAttributes; the aspects read and write it
    /// through AggregatableAttributesChildBinding and AggregatableAttributesLocationBinding.
    /// </summary>
    private IList<string> aggregatableAttributes;
    /// <summary>
    /// Aspect instances are NonSerialized because InitializeAspectInstances rebuilds them for every
    /// construction and clone, binding each one to its owning object.
    /// </summary>
    [NonSerialized]
    private AsyncInitializedObjectAspect asyncInitializedObjectAspect;
    [NonSerialized]
    private ImmutableAttribute immutableAspect;
    [NonSerialized]
    private AggregatableAttribute aggregatableAspect;

    /// <summary>
    /// The action offered by this rule; it repeats the rule's aspect wiring, but has no child
    /// bindings and no async-initialized-object aspect.
    /// </summary>
    [Immutable]
    private sealed class AggregatableAction : CustomAttributeQuickAction
    {
        /// <summary>
        /// The first argument is the title shown to the user; the second is the full name of the
        /// attribute the action applies.
        /// </summary>
        public AggregatableAction() : base( "Make aggregatable (parent and children)", "PostSharp.Patterns.Model.AggregatableAttribute" ) { }

        [NonSerialized]
        private ImmutableAttribute immutableAspect;
        [NonSerialized]
        private AggregatableAttribute aggregatableAspect;

        /// <summary>
        /// The instance is built synchronously and only wrapped with ToValueTask, so the returned
        /// task is already complete and the cancellation token is not consulted.
        /// </summary>
        public override ValueTask<IQuickActionInstance> CreateInstanceAsync(QuickActionContext context, CancellationToken cancellationToken)
        {
            return new AggregatableClientActionInstance(this, context).ToValueTask<IQuickActionInstance>();
        }

        /// <summary>
        /// Child traversal is handled entirely by the aggregatable aspect; the immutable aspect
        /// reaches this method through its VisitChildrenMethod delegate.
        /// </summary>
        [DebuggerAspectGeneratedCode]
        protected override bool VisitChildrenCore(ChildVisitor visitor, ChildVisitorOptions options, object? state)
        {
            return aggregatableAspect.VisitChildrenCore(visitor, options, state);
        }

        /// <summary>
        /// Parent changes go to the immutable aspect first; it holds OnAggregatableParentChanged as
        /// its OnParentChangedMethod, which leads back to the aggregatable aspect.
        /// </summary>
        [DebuggerAspectGeneratedCode]
        protected override void OnParentChanged()
        {
            ((ThreadAwareAttribute)immutableAspect).OnParentChanged();
        }

        /// <summary>
        /// The aggregatable aspect was handed this method as VisitChildrenVirtualMethod and
        /// base.VisitChildren as VisitChildrenBaseMethod, so it can reach both the override and the
        /// inherited logic.
        /// </summary>
        [DebuggerAspectGeneratedCode]
        protected override bool VisitChildren(ChildVisitor visitor, ChildVisitorOptions options, object? state)
        {
            return aggregatableAspect.VisitChildren(visitor, options, state);
        }

        /// <summary>
        /// Attachment is routed through the immutable aspect in its role as
        /// AggregatableClientAttribute, which received base.OnChildAttached as
        /// OnChildAttachedBaseMethod.
        /// </summary>
        [DebuggerAspectGeneratedCode]
        protected override void OnChildAttached(object? child, ChildInfo childInfo)
        {
            ((AggregatableClientAttribute)immutableAspect).OnChildAttached(child, childInfo);
        }

        /// <summary>
        /// Bridge from the immutable aspect to the aggregatable aspect; InitializeAspectInstances
        /// sets it as the immutable aspect's OnParentChangedMethod.
        /// </summary>
        private void OnAggregatableParentChanged()
        {
            aggregatableAspect.OnParentChanged();
        }

        /// <summary>
        /// Interface queries are answered by the immutable aspect, which holds base.QueryInterface
        /// as BaseQueryInterface for anything it does not handle.
        /// </summary>
        [DebuggerAspectGeneratedCode]
        protected override object? QueryInterface(Type? type)
        {
            return ((ThreadAwareAttribute)immutableAspect).QueryInterface(type);
        }

        /// <summary>
        /// Sealed, so subclasses cannot reorder it; base initialization runs before this class's
        /// aspect instances are created.
        /// </summary>
        [DebuggerAspectGeneratedCode]
        protected sealed override void InitializeAspects()
        {
            base.InitializeAspects();
            InitializeAspectInstances(AspectInitializationReason.Constructor);
        }

        /// <summary>
        /// Order matters: the aggregatable aspect is created and runtime-initialized first, then
        /// the immutable aspect, and only then does each receive OnAspectsInitialized.
        /// </summary>
        [DebuggerAspectGeneratedCode]
        private void InitializeAspectInstances(AspectInitializationReason reason)
        {
            // new AdviceArgs(this) ties the new aspect instance to the object on which this method
            // runs, which is the copy when called from MemberwiseClone.
            aggregatableAspect = (AggregatableAttribute)((InstanceLevelAspect)AspectRegistry.AggregatableActionAspects.AggregatableAspect).CreateInstance(new AdviceArgs(this));
            // Each delegate gives the aspect a way back into this object; base-method delegates
            // let it run the inherited behaviour without re-entering the overrides.
            aggregatableAspect.VisitChildrenBaseMethod = base.VisitChildren;
            aggregatableAspect.OnParentChangedBaseMethod = base.OnParentChanged;
            aggregatableAspect.OnChildDetachedMethod = OnChildDetached;
            aggregatableAspect.VisitChildrenVirtualMethod = VisitChildren;
            aggregatableAspect.OnParentChangedMethod = OnParentChanged;
            aggregatableAspect.OnAncestorChangedMethod = OnAncestorChanged;
            aggregatableAspect.OnChildAttachedMethod = OnChildAttached;
            aggregatableAspect.__GetCanonicalAggregatableAttributeMethod = __GetCanonicalAggregatableAttribute;
            ((InstanceLevelAspect)aggregatableAspect).RuntimeInitializeInstance();
            aggregatableAspect.RuntimeInitializeInstance(reason);
            // Created after the aggregatable aspect is fully initialized, because its
            // OnParentChangedMethod, OnAggregatableParentChanged, dereferences aggregatableAspect.
            immutableAspect = (ImmutableAttribute)((InstanceLevelAspect)AspectRegistry.AggregatableActionAspects.ImmutableAspect).CreateInstance(new AdviceArgs(this));
            ((ThreadAwareAttribute)immutableAspect).__GetThreadAwareImplMethodBase = base.__GetThreadAwareImpl;
            ((ThreadAwareAttribute)immutableAspect).BaseQueryInterface = base.QueryInterface;
            ((AggregatableClientAttribute)immutableAspect).OnChildAttachedBaseMethod = base.OnChildAttached;
            ((ThreadAwareAttribute)immutableAspect).QueryInterfaceMethod = QueryInterface;
            ((ThreadAwareAttribute)immutableAspect).__GetThreadAwareImplMethod = __GetThreadAwareImpl;
            ((ThreadAwareAttribute)immutableAspect).BaseFinalizeMethod = base.Finalize;
            ((AggregatableClientAttribute)immutableAspect).VisitChildrenMethod = VisitChildrenCore;
            ((ThreadAwareAttribute)immutableAspect).OnParentChangedMethod = OnAggregatableParentChanged;
            ((ReadOnlyThreadAwareAttribute)immutableAspect).RuntimeInitializeInstance();
            ((AggregatableClientAttribute)immutableAspect).InitializeAspectInstance(reason);
            // OnAspectsInitialized is deferred until both instances exist and are wired, so
            // neither aspect sees the other in a half-built state.
            aggregatableAspect.OnAspectsInitialized(reason);
            ((AggregatableClientAttribute)immutableAspect).OnAspectsInitialized(reason);
        }

        [DebuggerAspectGeneratedCode]
        protected override object MemberwiseClone()
        {
            // base.MemberwiseClone copies the aspect fields as references to the original's
            // instances, which are tied to the original object.
            ActionRuleAggregatableActionDiagnosticActionRule.AggregatableAction obj = (ActionRuleAggregatableActionDiagnosticActionRule.AggregatableAction)base.MemberwiseClone();
            // Replaces those copied references with fresh instances tied to the copy; OnCloned
            // then passes each new instance its counterpart on the original.
            obj.InitializeAspectInstances(AspectInitializationReason.Clone);
            ((InstanceLevelAspect)obj.aggregatableAspect).OnCloned(aggregatableAspect);
            ((InstanceLevelAspect)obj.immutableAspect).OnCloned(immutableAspect);
            // The copy now shares no aspect instance with the original.
            return obj;
        }

        [DebuggerAspectGeneratedCode]
        protected sealed override void OnInstanceConstructed()
        {
            // The base class finishes first, then each aspect is told the object is fully
            // constructed.
            base.OnInstanceConstructed();
            aggregatableAspect.OnInstanceConstructed();
            ((AggregatableClientAttribute)immutableAspect).OnInstanceConstructed();
        }

        [DebuggerAspectGeneratedCode]
        static AggregatableAction()
        {
            // Runs once before the type is first used, so the aspect registry entries that
            // InitializeAspectInstances reads are ready.
            AspectRegistry.AggregatableActionAspects.Initialize();
        }
    }

    /// <summary>
    /// Binding through which the rule's aggregatable aspect reaches aggregatableAttributes;
    /// InitializeAspectInstances adds it to ChildrenBindings.
    /// </summary>
    [DebuggerAspectGeneratedCode]
    private sealed class AggregatableAttributesChildBinding : LocationBinding<IList<string>>
    {
        /// <summary>
        /// Shared instance; the constructor is private, so this field is the only way to obtain the
        /// binding.
        /// </summary>
        public static AggregatableAttributesChildBinding singleton;
        private static LocationInfo locationInfo;

        private AggregatableAttributesChildBinding()
        {
        }

        /// <summary>
        /// Uses the same identifier as AggregatableAttributesLocationBinding and the
        /// AggregatableAttributesValue setter, so all three name the same location.
        /// </summary>
        public override DeclarationIdentifier DeclarationIdentifier => new DeclarationIdentifier(-5849825730080669695L);
        public override LocationInfo LocationInfo => locationInfo;

        public override IList<string>? GetValue(ref object? instance, Arguments? index, object? aspectArgs)
        {
            // Reads the field directly, skipping the AggregatableAttributesValue property;
            // instance must be an ActionRuleAggregatableActionDiagnosticActionRule or the cast
            // throws.
            return ((ActionRuleAggregatableActionDiagnosticActionRule)instance).aggregatableAttributes;
        }

        public override void SetValue(ref object? instance, Arguments? index, IList<string>? value, object? aspectArgs)
        {
            ((ActionRuleAggregatableActionDiagnosticActionRule)instance).aggregatableAttributes = value;
        }
    }

    /// <summary>
    /// Binding handed to the import aspect by the AggregatableAttributeProviders getter.
    /// </summary>
    [DebuggerAspectGeneratedCode]
    private sealed class AggregatableAttributeProvidersBinding : LocationBinding<IReadOnlyList<AggregatableAttributeQuickActionDiagnosticActionRule>>
    {
        public static AggregatableAttributeProvidersBinding singleton;
        private static LocationInfo locationInfo;

        private AggregatableAttributeProvidersBinding()
        {
        }

        static AggregatableAttributeProvidersBinding()
        {
            // Resolves the property's non-public instance accessors by name: the getter with no
            // parameters and the setter with one IReadOnlyList parameter.
            locationInfo = ReflectionHelper.GetLocation(typeof(ActionRuleAggregatableActionDiagnosticActionRule), typeof(ActionRuleAggregatableActionDiagnosticActionRule).GetMethod("get_AggregatableAttributeProviders", BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[0], null), typeof(ActionRuleAggregatableActionDiagnosticActionRule).GetMethod("set_AggregatableAttributeProviders", BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[1] { typeof(IReadOnlyList<AggregatableAttributeQuickActionDiagnosticActionRule>) }, null));
            // Created after locationInfo so the LocationInfo property is populated by the time the
            // singleton is used.
            singleton = new AggregatableAttributeProvidersBinding();
        }

        /// <summary>
        /// Differs from the identifier of the aggregatableAttributes bindings, so the two locations
        /// stay distinct.
        /// </summary>
        public override DeclarationIdentifier DeclarationIdentifier => new DeclarationIdentifier(-5849825730080669696L);
        public override LocationInfo LocationInfo => locationInfo;

        public override IReadOnlyList<AggregatableAttributeQuickActionDiagnosticActionRule>? GetValue(ref object? instance, Arguments? index, object? aspectArgs)
        {
            // Calls GetAggregatableAttributeProviders instead of the property, whose getter goes
            // through this binding itself and would loop back here.
            IReadOnlyList<AggregatableAttributeQuickActionDiagnosticActionRule> result = ((ActionRuleAggregatableActionDiagnosticActionRule)instance).GetAggregatableAttributeProviders();
            return result;
        }

        public override void SetValue(ref object? instance, Arguments? index, IReadOnlyList<AggregatableAttributeQuickActionDiagnosticActionRule>? value, object? aspectArgs)
        {
            ((ActionRuleAggregatableActionDiagnosticActionRule)instance).SetAggregatableAttributeProviders(value);
        }
    }

    /// <summary>
    /// Binding passed to the aggregatable aspect when AggregatableAttributes is assigned; its
    /// SetValue is the member that writes the field.
    /// </summary>
    [DebuggerAspectGeneratedCode]
    private sealed class AggregatableAttributesLocationBinding : LocationBinding<IList<string>?>
    {
        public static AggregatableAttributesLocationBinding singleton;
        private static LocationInfo locationInfo;

        private AggregatableAttributesLocationBinding()
        {
        }

        public override DeclarationIdentifier DeclarationIdentifier => new DeclarationIdentifier(-5849825730080669695L);
        public override LocationInfo LocationInfo => locationInfo;

        public override IList<string>? GetValue(ref object? instance, Arguments? index, object? aspectArgs)
        {
            // Direct field read, like AggregatableAttributesChildBinding.GetValue, so no aspect
            // logic runs on reads through this binding.
            IList<string>? result = ((ActionRuleAggregatableActionDiagnosticActionRule)instance).aggregatableAttributes;
            return result;
        }

        public override void SetValue(ref object? instance, Arguments? index, IList<string>? value, object? aspectArgs)
        {
            ((ActionRuleAggregatableActionDiagnosticActionRule)instance).aggregatableAttributes = value;
        }
    }

    /// <summary>
    /// The import aspect supplies the value through OnGetCollectionValue, which is given this
    /// object and AggregatableAttributeProvidersBinding.
    /// </summary>
    [ReferenceAttribute]
    private IReadOnlyList<AggregatableAttributeQuickActionDiagnosticActionRule> AggregatableAttributeProviders
    {
        get
        {
            IReadOnlyList<AggregatableAttributeQuickActionDiagnosticActionRule> result;
            ((ImportBaseAttribute)AspectRegistry.ActionRuleAggregatableAspects.OwnImportAspect).OnGetCollectionValue<AggregatableAttributeQuickActionDiagnosticActionRule>(this, AggregatableAttributeProvidersBinding.singleton, out result);
            return result;
        }
        set
        {
            // Writes the field directly without involving the import aspect.
            SetAggregatableAttributeProviders(value);
        }
    }

    /// <summary>
    /// Marked as a child so the aggregatable aspect treats the assigned list as part of this
    /// object's children.
    /// </summary>
    [ChildAttribute]
    public IList<string> AggregatableAttributes
    {
        get
        {
            // Reads go straight to the field through AggregatableAttributesValue; only assignment
            // involves the aggregatable aspect.
            return AggregatableAttributesValue;
        }
        private set
        {
            AggregatableAttributesValue = value;
        }
    }

    /// <summary>
    /// The rule's hooks below mirror the nested action's: each forwards to the aspect instance that
    /// was wired for that role in InitializeAspectInstances.
    /// </summary>
    [DebuggerAspectGeneratedCode]
    protected override void OnParentChanged()
    {
        ((ThreadAwareAttribute)immutableAspect).OnParentChanged();
    }

    [DebuggerAspectGeneratedCode]
    protected override bool VisitChildrenCore(ChildVisitor visitor, ChildVisitorOptions options, object? state)
    {
        return aggregatableAspect.VisitChildrenCore(visitor, options, state);
    }

    [DebuggerAspectGeneratedCode]
    protected override bool VisitChildren(ChildVisitor visitor, ChildVisitorOptions options, object? state)
    {
        return aggregatableAspect.VisitChildren(visitor, options, state);
    }

    [DebuggerAspectGeneratedCode]
    protected override object? QueryInterface(Type? type)
    {
        return ((ThreadAwareAttribute)immutableAspect).QueryInterface(type);
    }

    /// <summary>
    /// Set as the immutable aspect's OnParentChangedMethod, connecting the immutable aspect's
    /// parent handling to the aggregatable aspect.
    /// </summary>
    private void OnAggregatableParentChanged()
    {
        aggregatableAspect.OnParentChanged();
    }

    [DebuggerAspectGeneratedCode]
    protected override void OnChildAttached(object? child, ChildInfo childInfo)
    {
        ((AggregatableClientAttribute)immutableAspect).OnChildAttached(child, childInfo);
    }

    /// <summary>
    /// Plain accessor used by the provider binding so the binding can read the field without going
    /// through the import aspect.
    /// </summary>
    private IReadOnlyList<AggregatableAttributeQuickActionDiagnosticActionRule> GetAggregatableAttributeProviders()
    {
        return aggregatableAttributeProviders;
    }

    /// <summary>
    /// Accepts null and stores it unchanged.
    /// </summary>
    private void SetAggregatableAttributeProviders(IReadOnlyList<AggregatableAttributeQuickActionDiagnosticActionRule>? value)
    {
        aggregatableAttributeProviders = value;
    }

    /// <summary>
    /// Intermediate property through which AggregatableAttributes reads the field and routes writes
    /// to the aspect.
    /// </summary>
    [DebuggerAspectGeneratedCode]
    private IList<string>? AggregatableAttributesValue
    {
        [DebuggerAspectGeneratedCode]
        get
        {
            IList<string>? result = aggregatableAttributes;
            return result;
        }
        [DebuggerAspectGeneratedCode]
        set
        {
            IList<string>? value2 = value;
            // The field is not assigned here; the value goes to the aggregatable aspect with
            // AggregatableAttributesLocationBinding, whose SetValue writes aggregatableAttributes.
            aggregatableAspect.OnSetValue<IList<string>>(AggregatableAttributesLocationBinding.singleton, value2, new DeclarationIdentifier(-5849825730080669695L));
        }
    }

    /// <summary>
    /// Sealed, so subclasses cannot change this order; base setup runs before this class's aspects
    /// are created.
    /// </summary>
    [DebuggerAspectGeneratedCode]
    protected sealed override void InitializeAspects()
    {
        base.InitializeAspects();
        InitializeAspectInstances(AspectInitializationReason.Constructor);
    }

    [DebuggerAspectGeneratedCode]
    private void InitializeAspectInstances(AspectInitializationReason reason)
    {
        // Unlike the nested action, the rule also creates an async-initialized-object aspect and
        // registers a child binding.
        aggregatableAspect = (AggregatableAttribute)((InstanceLevelAspect)AspectRegistry.ActionRuleAggregatableAspects.AggregatableAspect).CreateInstance(new AdviceArgs(this));
        asyncInitializedObjectAspect = (AsyncInitializedObjectAspect)((InstanceLevelAspect)AspectRegistry.ActionRuleAggregatableAspects.AsyncInitializedObjectAspect).CreateInstance(new AdviceArgs(this));
        aggregatableAspect.OnAncestorChangedMethod = OnAncestorChanged;
        aggregatableAspect.OnChildAttachedMethod = OnChildAttached;
        aggregatableAspect.OnParentChangedBaseMethod = base.OnParentChanged;
        aggregatableAspect.VisitChildrenBaseMethod = base.VisitChildren;
        aggregatableAspect.VisitChildrenVirtualMethod = VisitChildren;
        aggregatableAspect.OnChildDetachedMethod = OnChildDetached;
        aggregatableAspect.OnParentChangedMethod = OnParentChanged;
        aggregatableAspect.__GetCanonicalAggregatableAttributeMethod = __GetCanonicalAggregatableAttribute;
        // The list must exist before the Add call below; it is created fresh on every
        // initialization, including clones.
        aggregatableAspect.ChildrenBindings = new List<ILocationBinding>();
        ((InstanceLevelAspect)asyncInitializedObjectAspect).RuntimeInitializeInstance();
        // This makes aggregatableAttributes the aggregatable aspect's only registered child
        // location.
        aggregatableAspect.ChildrenBindings.Add(AggregatableAttributesChildBinding.singleton);
        ((InstanceLevelAspect)aggregatableAspect).RuntimeInitializeInstance();
        aggregatableAspect.RuntimeInitializeInstance(reason);
        // Created after the aggregatable aspect has been runtime-initialized, because its
        // parent-change delegate calls into aggregatableAspect.
        immutableAspect = (ImmutableAttribute)((InstanceLevelAspect)AspectRegistry.ActionRuleAggregatableAspects.ImmutableAspect).CreateInstance(new AdviceArgs(this));
        ((ThreadAwareAttribute)immutableAspect).__GetThreadAwareImplMethodBase = base.__GetThreadAwareImpl;
        ((ThreadAwareAttribute)immutableAspect).BaseQueryInterface = base.QueryInterface;
        ((ThreadAwareAttribute)immutableAspect).OnParentChangedMethod = OnAggregatableParentChanged;
        ((ThreadAwareAttribute)immutableAspect).QueryInterfaceMethod = QueryInterface;
        ((AggregatableClientAttribute)immutableAspect).OnChildAttachedBaseMethod = base.OnChildAttached;
        ((AggregatableClientAttribute)immutableAspect).VisitChildrenMethod = VisitChildrenCore;
        ((ThreadAwareAttribute)immutableAspect).BaseFinalizeMethod = base.Finalize;
        ((ThreadAwareAttribute)immutableAspect).__GetThreadAwareImplMethod = __GetThreadAwareImpl;
        ((ReadOnlyThreadAwareAttribute)immutableAspect).RuntimeInitializeInstance();
        ((AggregatableClientAttribute)immutableAspect).InitializeAspectInstance(reason);
        // Called only after all three instances exist and are wired.
        aggregatableAspect.OnAspectsInitialized(reason);
        ((AggregatableClientAttribute)immutableAspect).OnAspectsInitialized(reason);
    }

    [DebuggerAspectGeneratedCode]
    protected override object MemberwiseClone()
    {
        // The copy starts with references to the original's aspect instances, which are still
        // bound to the original.
        ActionRuleAggregatableActionDiagnosticActionRule obj = (ActionRuleAggregatableActionDiagnosticActionRule)base.MemberwiseClone();
        // Gives the copy its own three aspect instances; each then receives OnCloned with its
        // counterpart on the original.
        obj.InitializeAspectInstances(AspectInitializationReason.Clone);
        ((InstanceLevelAspect)obj.aggregatableAspect).OnCloned(aggregatableAspect);
        ((InstanceLevelAspect)obj.asyncInitializedObjectAspect).OnCloned(asyncInitializedObjectAspect);
        ((InstanceLevelAspect)obj.immutableAspect).OnCloned(immutableAspect);
        return obj;
    }

    [DebuggerAspectGeneratedCode]
    protected sealed override void OnInstanceConstructed()
    {
        // Base construction completes first, then the aspects are notified in the order they were
        // created.
        base.OnInstanceConstructed();
        aggregatableAspect.OnInstanceConstructed();
        asyncInitializedObjectAspect.OnInstanceConstructed();
        ((AggregatableClientAttribute)immutableAspect).OnInstanceConstructed();
    }

    [DebuggerAspectGeneratedCode]
    static ActionRuleAggregatableActionDiagnosticActionRule()
    {
        // Runs once per type before first use, preparing the registry entries read by
        // InitializeAspectInstances.
        AspectRegistry.ActionRuleAggregatableAspects.Initialize();
    }
}
