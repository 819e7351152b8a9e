/*
 * Abstract base for quick-action rules on classes; PopulateAggregatabe collects the short names of
 * the rule's custom-attribute actions into a caller's list. Like the concrete rule, it carries
 * aggregatable, immutable and async-initialized-object aspect instances. Its overridden hooks
 * forward to those instances, and cloning and construction re-create or notify them in a fixed
 * order. Here InitializeAspects and OnInstanceConstructed are not sealed, so subclasses may
 * override them.
 */
using System;
using System.Collections.Generic;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Internals;
using PostSharp.Extensibility;
using PostSharp.ImplementationDetails;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Reflection;
using PostSharp.Settings.Utilities.ValueTaskConversion;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Services.Dependencies;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Domain;

[HasInheritedAttribute(new long[] { -5849825729562757331L, 5270639911232372825L, -5849825730090729121L })]
[Immutable(AttributeId = -5849825730090729135L, AttributePriority = 268435456)]
[HasOnInstanceConstructed]
internal abstract partial class AggregatableAttributeQuickActionDiagnosticActionRule : CustomAttributeQuickActionRule
{
    // NonSerialized because InitializeAspectInstances rebuilds these for every construction and
    // clone.
    [NonSerialized]
    private AsyncInitializedObjectAspect asyncInitializedObjectAspect;
    [NonSerialized]
    private ImmutableAttribute immutableAspect;
    [NonSerialized]
    private AggregatableAttribute aggregatableAspect;

    /// <summary>
    /// The attribute of each action makes a class aggregatable, so the rule applies to classes.
    /// </summary>
    protected AggregatableAttributeQuickActionDiagnosticActionRule( params PackageSpec[] requiredPackages )
        : base( MulticastTargets.Class, MulticastAttributes.All, requiredPackages )
    {
    }

    // Appends to the given list without clearing it, so repeated calls add duplicate names; a null
    // list throws only once there is a name to add.
    internal void PopulateAggregatabe(IList<string> attributes)
    {
        foreach (IQuickAction quickAction in Actions)
        {
            // Actions that are not CustomAttributeQuickAction are skipped; for example, two
            // custom-attribute actions and one other action add exactly two names.
            if (quickAction is CustomAttributeQuickAction customAttributeQuickAction)
            {
                // Only the short name is added, in the order the actions appear in Actions.
                attributes.Add(customAttributeQuickAction.AttributeShortName);
            }
        }
    }

    [DebuggerAspectGeneratedCode]
    protected override bool VisitChildrenCore(ChildVisitor visitor, ChildVisitorOptions options, object? state)
    {
        return aggregatableAspect.VisitChildrenCore(visitor, options, state);
    }

    // Parent changes pass to the immutable aspect, whose OnParentChangedMethod,
    // OnAggregatableParentChanged below, leads to the aggregatable aspect.
    [DebuggerAspectGeneratedCode]
    protected override void OnParentChanged()
    {
        ((ThreadAwareAttribute)immutableAspect).OnParentChanged();
    }

    [DebuggerAspectGeneratedCode]
    protected override bool VisitChildren(ChildVisitor visitor, ChildVisitorOptions options, object? state)
    {
        return aggregatableAspect.VisitChildren(visitor, options, state);
    }

    [DebuggerAspectGeneratedCode]
    protected override void OnChildAttached(object? child, ChildInfo childInfo)
    {
        ((AggregatableClientAttribute)immutableAspect).OnChildAttached(child, childInfo);
    }

    private void OnAggregatableParentChanged()
    {
        aggregatableAspect.OnParentChanged();
    }

    [DebuggerAspectGeneratedCode]
    protected override object? QueryInterface(Type? type)
    {
        return ((ThreadAwareAttribute)immutableAspect).QueryInterface(type);
    }

    // Left overridable; an override should call this method so the aspect instances still get
    // created.
    [DebuggerAspectGeneratedCode]
    protected override void InitializeAspects()
    {
        base.InitializeAspects();
        InitializeAspectInstances(AspectInitializationReason.Constructor);
    }

    [DebuggerAspectGeneratedCode]
    protected override object MemberwiseClone()
    {
        // The copied aspect fields still point at the original's instances until the next line
        // replaces them.
        AggregatableAttributeQuickActionDiagnosticActionRule obj = (AggregatableAttributeQuickActionDiagnosticActionRule)base.MemberwiseClone();
        // New instances are bound to the copy; OnCloned hands each one its counterpart on the
        // original.
        obj.InitializeAspectInstances(AspectInitializationReason.Clone);
        ((InstanceLevelAspect)obj.aggregatableAspect).OnCloned(aggregatableAspect);
        ((InstanceLevelAspect)obj.asyncInitializedObjectAspect).OnCloned(asyncInitializedObjectAspect);
        ((InstanceLevelAspect)obj.immutableAspect).OnCloned(immutableAspect);
        return obj;
    }

    [DebuggerAspectGeneratedCode]
    protected override void OnInstanceConstructed()
    {
        // Base construction finishes before any aspect is notified.
        base.OnInstanceConstructed();
        aggregatableAspect.OnInstanceConstructed();
        asyncInitializedObjectAspect.OnInstanceConstructed();
        ((AggregatableClientAttribute)immutableAspect).OnInstanceConstructed();
    }

    [DebuggerAspectGeneratedCode]
    static AggregatableAttributeQuickActionDiagnosticActionRule()
    {
        // Runs once before first use so the registry entries this class reads are ready.
        AspectRegistry.AggregatableQuickActionDiagnosticRuleAspects.Initialize();
    }
}
