/*
 * Describes one code change, adding a custom attribute to a code element, and produces a
 * human-readable caption for it. It keeps the element's display name, the AttributeDescription and
 * the target ICodeElement, all set once in the constructor. Each instance carries its own
 * immutability and aggregatable aspects, which are created before the fields are assigned.
 * Relationship, thread-awareness and interface-query members forward to those aspects, and the
 * static constructor calls the bindings' Initialize first.
 */
using System;

namespace PostSharp.VisualStudio.Abstractions.Services.Language.TransformationSpecs
{
  [PostSharp.Extensibility.HasInheritedAttributeAttribute( new long[] { } )]
  [PostSharp.Patterns.Threading.ImmutableAttribute( AttributeId = 5270639911232372846L, AttributePriority = 268435456 )]
  [PostSharp.Aspects.Internals.HasOnInstanceConstructedAttribute()]
  public partial class AddCustomAttributeSpec : PostSharp.VisualStudio.Abstractions.Services.Language.TransformationSpecs.ICodeEnhancementSpec, PostSharp.Patterns.Model.IAttachable, PostSharp.Patterns.Threading.IImmutable, PostSharp.Patterns.Threading.IThreadAwareImplementationProvider, PostSharp.Patterns.DynamicAdvising.IQueryInterface
  {
        // Display name of the target; Caption reads it. A null value yields an empty gap in the
        // caption text.
        private readonly System.String _elementName;

        // Per-instance immutability aspect. It is not serialized, so InitializeAspects rebuilds it
        // after deserialization. Attach notifications, parent changes, thread awareness and
        // interface queries forward here.
        [System.NonSerialized]
        private PostSharp.Patterns.Threading.ImmutableAttribute _immutableAspect;

        // Per-instance aggregatable aspect. It is not serialized, like the immutability aspect. It
        // holds the parent link and handles detach, traversal and ancestor events.
        [System.NonSerialized]
        private PostSharp.Patterns.Model.AggregatableAttribute _aggregatableAspect;

        // Marked as a reference, so the aggregatable aspect does not adopt the description as a
        // child. Caption reads its Name.
        [PostSharp.Patterns.Model.ReferenceAttribute()]
        public AttributeDescription AttributeDescription { get; }

        // The element the attribute targets, kept only as a reference and not as an owned child.
        [PostSharp.Patterns.Model.ReferenceAttribute()]
        public ICodeElement CodeElement { get; }

        public System.String Caption
        {
            get
            {
                // Computed on every read: for example, Name "Serializable" and element "Customer"
                // give "Add custom attribute [Serializable] to Customer.". AttributeDescription
                // must be non-null here.
                return "Add custom attribute [" + this.AttributeDescription.Name + "] to " + _elementName + ".";
            }
        }

        // Passes the default ConstructorDepth, which the protected constructor tests with IsZero
        // before firing OnInstanceConstructed.
        public AddCustomAttributeSpec(System.String elementName, AttributeDescription attribute, ICodeElement codeElement) : this(elementName, attribute, codeElement, default(PostSharp.Aspects.ConstructorDepth))
        {
        }

        // Gives this instance its own copies of the aspects bound to the type.
        private void InitializeAspectInstances(PostSharp.Aspects.Advices.AspectInitializationReason reason)
        {
            // CreateInstance replaces the aspect in the field, whether a shared prototype or a
            // clone source, with a copy bound to this object. The reason argument is unused here.
            _aggregatableAspect = (PostSharp.Patterns.Model.AggregatableAttribute)_aggregatableAspect.CreateInstance(new PostSharp.Aspects.AdviceArgs(this));
            _immutableAspect = (PostSharp.Patterns.Threading.ImmutableAttribute)_immutableAspect.CreateInstance(new PostSharp.Aspects.AdviceArgs(this));
        }

        // The steps run in a required order: load the prototypes, create per-instance aspects,
        // assign the three values, then notify. The fields are never written after this point.
        protected AddCustomAttributeSpec(System.String elementName, AttributeDescription attribute, ICodeElement codeElement, PostSharp.Aspects.ConstructorDepth __depth)
        {
        // A freshly allocated object has null aspect fields, so these checks pick up the
        // type-level prototypes that are copied next.
        if ((object)_aggregatableAspect == null) _aggregatableAspect = PostSharp.ImplementationDetails.AspectBindings.AddCustomAttributeSpecAspects.AggregatableAspect;
        if ((object)_immutableAspect == null) _immutableAspect = PostSharp.ImplementationDetails.AspectBindings.AddCustomAttributeSpecAspects.ImmutableAspect;
            // Creating the aspects before anything else means no forwarding member can reach the
            // shared prototypes.
            InitializeAspectInstances(PostSharp.Aspects.Advices.AspectInitializationReason.ConstructorInvocation);
            _elementName = elementName;
            this.AttributeDescription = attribute;
            CodeElement = codeElement;
            // With a non-zero depth the notification is skipped, leaving OnInstanceConstructed to
            // that caller.
            if (__depth.IsZero)
                OnInstanceConstructed();
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
        protected virtual void OnChildDetached(System.Object child, PostSharp.Patterns.Model.ChildInfo childInfo)
        {
            // Detach goes to the aggregatable aspect, while attach goes to the immutability
            // aspect.
            _aggregatableAspect.OnChildDetached(child, childInfo);
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
        protected virtual void OnChildAttached(System.Object child, PostSharp.Patterns.Model.ChildInfo childInfo)
        {
            ((PostSharp.Patterns.Model.AggregatableClientAttribute)_immutableAspect).OnChildAttached(child, childInfo);
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
        protected virtual bool VisitChildrenCore(PostSharp.Patterns.Model.ChildVisitor visitor, PostSharp.Patterns.Model.ChildVisitorOptions options, System.Object state)
        {
            // The aggregatable aspect performs the child traversal. This method only passes its
            // result through.
            return _aggregatableAspect.VisitChildrenCore(visitor, options, state);
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
        protected virtual void OnAncestorChanged(PostSharp.Patterns.Model.AncestorChangedEventArgs args)
        {
            _aggregatableAspect.OnAncestorChanged(args);
        }

        // Sent to the immutability aspect as a ThreadAwareAttribute.
        // NotifyAggregatableParentChanged notifies the aggregatable aspect.
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
        protected virtual void OnParentChanged()
        {
            ((PostSharp.Patterns.Threading.ThreadAwareAttribute)_immutableAspect).OnParentChanged();
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
        [PostSharp.Constraints.InternalAttribute( AttributeId = 978884378891419677L )]
        protected virtual PostSharp.Patterns.Model.AggregatableAttribute __GetCanonicalAggregatableAttribute()
        {
            // Returns the aggregatable aspect's own canonical attribute, unchanged.
            return _aggregatableAspect.__GetCanonicalAggregatableAttribute();
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
        protected virtual bool VisitChildren(PostSharp.Patterns.Model.ChildVisitor visitor, PostSharp.Patterns.Model.ChildVisitorOptions options, System.Object state)
        {
            return _aggregatableAspect.VisitChildren(visitor, options, state);
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
        bool PostSharp.Patterns.Model.IAttachable.AttachToParent(PostSharp.Patterns.Model.RelationshipInfo relationshipInfo, PostSharp.Patterns.Model.IAttacher attacher, System.Object attacherState)
        {
            // The aggregatable aspect's result is returned as is.
            return ((PostSharp.Patterns.Model.IAttachable)_aggregatableAspect).AttachToParent(relationshipInfo, attacher, attacherState);
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
        bool PostSharp.Patterns.Model.IAttachable.DetachFromParent()
        {
            return ((PostSharp.Patterns.Model.IAttachable)_aggregatableAspect).DetachFromParent();
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
        void PostSharp.Patterns.Model.IAttachable.OnDeserialization(System.Object caller)
        {
            ((PostSharp.Patterns.Model.IAttachable)_aggregatableAspect).OnDeserialization(caller);
        }

        // The parent is kept only inside the aggregatable aspect.
        System.Object PostSharp.Patterns.Model.IAggregatable.Parent
        {
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
            get
            {
                return ((PostSharp.Patterns.Model.IAggregatable)_aggregatableAspect).Parent;
            }
        }

        // Subscriptions are stored on the aggregatable aspect, so add and remove must both pass
        // through here.
        event System.EventHandler PostSharp.Patterns.Model.IAggregatable.ParentChanged
        {
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
            add
            {
                ((PostSharp.Patterns.Model.IAggregatable)_aggregatableAspect).ParentChanged += value;
            }
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
            remove
            {
                ((PostSharp.Patterns.Model.IAggregatable)_aggregatableAspect).ParentChanged -= value;
            }
        }

        // Ancestor-change handlers live on the aggregatable aspect, the same way ParentChanged
        // handlers do.
        event System.EventHandler<PostSharp.Patterns.Model.AncestorChangedEventArgs> PostSharp.Patterns.Model.IAggregatable.AncestorChanged
        {
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
            add
            {
                ((PostSharp.Patterns.Model.IAggregatable)_aggregatableAspect).AncestorChanged += value;
            }
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
            remove
            {
                ((PostSharp.Patterns.Model.IAggregatable)_aggregatableAspect).AncestorChanged -= value;
            }
        }

        PostSharp.Patterns.Model.RelationshipKind PostSharp.Patterns.Model.IAggregatable.ParentRelationship
        {
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
            get
            {
                return ((PostSharp.Patterns.Model.IAggregatable)_aggregatableAspect).ParentRelationship;
            }
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
        bool PostSharp.Patterns.Model.IAggregatable.VisitChildren(PostSharp.Patterns.Model.ChildVisitor visitor, [System.Runtime.InteropServices.Optional] PostSharp.Patterns.Model.ChildVisitorOptions options, [System.Runtime.InteropServices.Optional] System.Object state)
        {
            return ((PostSharp.Patterns.Model.IAggregatable)_aggregatableAspect).VisitChildren(visitor, options, state);
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
        [PostSharp.Constraints.InternalAttribute( AttributeId = -9126100459348524984L )]
        protected virtual PostSharp.Patterns.Threading.ThreadAwareAttribute __GetThreadAwareImpl()
        {
            // The thread-aware implementation comes from the immutability aspect.
            return ((PostSharp.Patterns.Threading.ThreadAwareAttribute)_immutableAspect).__GetThreadAwareImpl();
        }

        // Attach route to the aggregatable aspect, in contrast to OnChildAttached, which targets
        // the immutability aspect.
        private void AttachChildToAggregatable(System.Object child, PostSharp.Patterns.Model.ChildInfo childInfo)
        {
            _aggregatableAspect.OnChildAttached(child, childInfo);
        }

        private void NotifyAggregatableParentChanged()
        {
            _aggregatableAspect.OnParentChanged();
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
        protected virtual System.Object QueryInterface(System.Type type)
        {
            // Interface lookups are answered by the immutability aspect. The generic
            // IQueryInterface member below uses it as well.
            return ((PostSharp.Patterns.Threading.ThreadAwareAttribute)_immutableAspect).QueryInterface(type);
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
        void PostSharp.Patterns.Threading.IThreadAware.OnParentControllerChanged(PostSharp.Patterns.Threading.IConcurrencyController parentController)
        {
            ((PostSharp.Patterns.Threading.IThreadAware)_immutableAspect).OnParentControllerChanged(parentController);
        }

        PostSharp.Patterns.Threading.IConcurrencyController PostSharp.Patterns.Threading.IThreadAware.ConcurrencyController
        {
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
            get
            {
                // The concurrency controller belongs to the immutability aspect, which also
                // receives OnParentControllerChanged.
                return ((PostSharp.Patterns.Threading.IThreadAware)_immutableAspect).ConcurrencyController;
            }
        }

        PostSharp.Patterns.Threading.IThreadAware PostSharp.Patterns.Threading.IThreadAwareImplementationProvider.__ThreadAwareImplementation
        {
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
            get
            {
                return ((PostSharp.Patterns.Threading.IThreadAwareImplementationProvider)_immutableAspect).__ThreadAwareImplementation;
            }
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
        T PostSharp.Patterns.DynamicAdvising.IQueryInterface.QueryInterface<T>()
        {
            return ((PostSharp.Patterns.DynamicAdvising.IQueryInterface)_immutableAspect).QueryInterface<T>();
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
        protected virtual void InitializeAspects()
        {
            // Recreates the per-instance aspects with the deserialization reason when the object
            // was restored without a constructor call.
            InitializeAspectInstances(PostSharp.Aspects.Advices.AspectInitializationReason.DeserializationWithoutConstructor);
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
        protected virtual System.Object MemberwiseClone()
        {
            // The shallow copy would share the source's aspects. The clone therefore creates its
            // own copies from them, and OnCloned then links each new copy to the original aspect.
            var target = (AddCustomAttributeSpec) base.MemberwiseClone();
            target.InitializeAspectInstances(PostSharp.Aspects.Advices.AspectInitializationReason.CloneWithoutConstructor);
            ((PostSharp.Aspects.InstanceLevelAspect)target._aggregatableAspect).OnCloned((PostSharp.Aspects.ICloneAwareAspect)this._aggregatableAspect);
            ((PostSharp.Aspects.InstanceLevelAspect)target._immutableAspect).OnCloned((PostSharp.Aspects.ICloneAwareAspect)this._immutableAspect);
            return target;
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
        protected virtual void OnInstanceConstructed()
        {
            // The aggregatable aspect is notified before the immutability aspect in its client
            // role.
            _aggregatableAspect.OnInstanceConstructed();
            ((PostSharp.Patterns.Model.AggregatableClientAttribute)_immutableAspect).OnInstanceConstructed();
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
        static AddCustomAttributeSpec()
        {
            // Runs before the first instance is created, so the prototypes read in the constructor
            // come after this call.
            PostSharp.ImplementationDetails.AspectBindings.AddCustomAttributeSpecAspects.Initialize();
        }
    }
}
