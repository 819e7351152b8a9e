/*
 * Describes an assembly dependency by name, an optional minimum version and an optional public key
 * token, and formats it as a display string. Each instance holds its own copy of two PostSharp
 * aspects, an immutability aspect and an aggregatable aspect, which the constructor creates before
 * it assigns any field. Almost every other member forwards to one of these two copies, so
 * parent/child tracking, thread awareness and interface queries all go through them. The static
 * constructor calls the bindings' Initialize before any instance constructor reads them. When the
 * outermost constructor finishes, OnInstanceConstructed notifies both aspects.
 */
using System;

namespace PostSharp.VisualStudio.Abstractions.Services.Dependencies
{
  [PostSharp.Extensibility.HasInheritedAttributeAttribute( new long[] { } )]
  [PostSharp.Patterns.Threading.ImmutableAttribute( AttributeId = 5270639911232372850L, AttributePriority = 268435456 )]
  [PostSharp.Aspects.Internals.HasOnInstanceConstructedAttribute()]
  public partial class DependencySpec : PostSharp.Patterns.Model.IAttachable, PostSharp.Patterns.Threading.IImmutable, PostSharp.Patterns.Threading.IThreadAwareImplementationProvider, PostSharp.Patterns.DynamicAdvising.IQueryInterface
  {
        // Minimum required version, or null when no minimum applies; ToString then omits it. The
        // Reference marker tells the aggregatable aspect to treat the Version as a plain
        // reference, not as a child.
        [PostSharp.Patterns.Model.ReferenceAttribute()]
        private readonly System.Version _minVersion;

        // Set once in the constructor; it also determines AssemblyFileName.
        private readonly System.String _name;

        // Optional token; it defaults to null through the public constructor, and ToString leaves
        // it out when null.
        private readonly System.String _publicKeyToken;

        // Per-instance immutability aspect. It is not serialized, so after deserialization
        // InitializeAspects must rebuild it. OnChildAttached, OnParentChanged, QueryInterface and
        // the IThreadAware members forward here.
        [System.NonSerialized]
        private PostSharp.Patterns.Threading.ImmutableAttribute _immutableAspect;

        // Per-instance aggregatable aspect. It is not serialized, like the immutability aspect.
        // The parent, children, attach/detach and ancestor members forward here.
        [System.NonSerialized]
        private PostSharp.Patterns.Model.AggregatableAttribute _aggregatableAspect;

        // Fixed in the constructor as the name plus ".dll": "Foo" gives "Foo.dll", and a null name
        // gives ".dll" because C# concatenates null as an empty string.
        public System.String AssemblyFileName
        {
            get; }

        // Output always starts with the name, and each optional part appears only when it is
        // non-null. For example, name "Foo", token "abc" and version 1.2 give "Foo,
        // PublicKeyToken=abc, MinVersion=1.2", and with only the name it is just "Foo".
        public override System.String ToString()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append( _name );
            if (_publicKeyToken != null)
            {
                sb.AppendFormat( ", PublicKeyToken={0}", _publicKeyToken );
            }

            if (_minVersion != null)
            {
                sb.AppendFormat( ", MinVersion={0}", _minVersion );
            }

            return sb.ToString();
        }

        // Passes the default ConstructorDepth. The protected constructor tests that depth with
        // IsZero to decide whether to fire OnInstanceConstructed.
        public DependencySpec(System.String name, System.Version minVersion, System.String publicKeyToken = null) : this(name, minVersion, publicKeyToken, default(PostSharp.Aspects.ConstructorDepth))
        {
        }

        // Gives this instance its own copies of the aspects bound to the type.
        private void InitializeAspectInstances(PostSharp.Aspects.Advices.AspectInitializationReason reason)
        {
            // CreateInstance takes the aspect currently in the field, either the shared type-level
            // binding or the source object's copy when cloning, and replaces it with one bound to
            // this instance. The reason argument is not read here.
            _aggregatableAspect = (PostSharp.Patterns.Model.AggregatableAttribute)_aggregatableAspect.CreateInstance(new PostSharp.Aspects.AdviceArgs(this));
            _immutableAspect = (PostSharp.Patterns.Threading.ImmutableAttribute)_immutableAspect.CreateInstance(new PostSharp.Aspects.AdviceArgs(this));
        }

        // The order matters: pick the bound prototypes, create per-instance aspects, assign the
        // data fields, then notify completion. The aspects exist before anything can forward to
        // them.
        protected DependencySpec(System.String name, System.Version minVersion, [System.Runtime.InteropServices.Optional] System.String publicKeyToken, PostSharp.Aspects.ConstructorDepth __depth)
        {
        // The fields start null in a new object, so these checks load the type-level aspect
        // prototypes that InitializeAspectInstances then copies.
        if ((object)_aggregatableAspect == null) _aggregatableAspect = PostSharp.ImplementationDetails.AspectBindings.DependencySpecAspects.AggregatableAspect;
        if ((object)_immutableAspect == null) _immutableAspect = PostSharp.ImplementationDetails.AspectBindings.DependencySpecAspects.ImmutableAspect;
            // This must run before any forwarding member can be used, or those members would reach
            // the shared prototypes instead of this instance's aspects.
            InitializeAspectInstances(PostSharp.Aspects.Advices.AspectInitializationReason.ConstructorInvocation);
            _name = name;
            _publicKeyToken = publicKeyToken;
            _minVersion = minVersion;
            AssemblyFileName = name + ".dll";
            // A caller that passes a non-zero depth skips the notification, so
            // OnInstanceConstructed is left to that caller.
            if (__depth.IsZero)
                OnInstanceConstructed();
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
        protected virtual void OnChildDetached(System.Object child, PostSharp.Patterns.Model.ChildInfo childInfo)
        {
            // Detach notifications go to the aggregatable aspect, while attach notifications
            // (OnChildAttached) go to the immutability aspect.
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
            // Traversal of children is carried out entirely by the aggregatable aspect.
            return _aggregatableAspect.VisitChildrenCore(visitor, options, state);
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
        protected virtual void OnAncestorChanged(PostSharp.Patterns.Model.AncestorChangedEventArgs args)
        {
            _aggregatableAspect.OnAncestorChanged(args);
        }

        // This goes to the immutability aspect viewed as a ThreadAwareAttribute.
        // NotifyAggregatableParentChanged is the separate route to the aggregatable aspect.
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
        protected virtual void OnParentChanged()
        {
            ((PostSharp.Patterns.Threading.ThreadAwareAttribute)_immutableAspect).OnParentChanged();
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
        [PostSharp.Constraints.InternalAttribute( AttributeId = 978884378891419677L )]
        protected virtual PostSharp.Patterns.Model.AggregatableAttribute __GetCanonicalAggregatableAttribute()
        {
            // Returns whatever the aggregatable aspect reports as canonical. The class adds no
            // logic of its own.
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
            // The return value of the attach is the aggregatable aspect's result, passed back
            // unchanged.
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

        // The parent is stored only in the aggregatable aspect. This object keeps no field of its
        // own for it.
        System.Object PostSharp.Patterns.Model.IAggregatable.Parent
        {
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
            get
            {
                return ((PostSharp.Patterns.Model.IAggregatable)_aggregatableAspect).Parent;
            }
        }

        // Handlers are registered on the aggregatable aspect, so removing a handler works only
        // through this same accessor pair.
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

        // Ancestor-change subscriptions live on the aggregatable aspect, the same way
        // ParentChanged subscriptions do.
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
            return ((PostSharp.Patterns.Threading.ThreadAwareAttribute)_immutableAspect).__GetThreadAwareImpl();
        }

        // Counterpart of OnChildAttached that sends the child to the aggregatable aspect instead
        // of the immutability aspect.
        private void AttachChildToAggregatable(System.Object child, PostSharp.Patterns.Model.ChildInfo childInfo)
        {
            _aggregatableAspect.OnChildAttached(child, childInfo);
        }

        private void NotifyAggregatableParentChanged()
        {
            _aggregatableAspect.OnParentChanged();
        }

        // Interface lookups are answered by the immutability aspect. The generic IQueryInterface
        // member below uses the same aspect.
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
        protected virtual System.Object QueryInterface(System.Type type)
        {
            return ((PostSharp.Patterns.Threading.ThreadAwareAttribute)_immutableAspect).QueryInterface(type);
        }

        // Controller changes are passed to the immutability aspect, which also supplies
        // ConcurrencyController.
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

        // Used when an object is restored without running a constructor; it recreates the
        // per-instance aspects with the deserialization reason.
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
        protected virtual void InitializeAspects()
        {
            InitializeAspectInstances(PostSharp.Aspects.Advices.AspectInitializationReason.DeserializationWithoutConstructor);
        }

        // base.MemberwiseClone copies fields shallowly, so the clone would share this object's
        // aspects. InitializeAspectInstances gives the clone its own copies, and OnCloned then
        // hands each new copy the original aspect it came from.
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
        protected virtual System.Object MemberwiseClone()
        {
            var target = (DependencySpec) base.MemberwiseClone();
            target.InitializeAspectInstances(PostSharp.Aspects.Advices.AspectInitializationReason.CloneWithoutConstructor);
            ((PostSharp.Aspects.InstanceLevelAspect)target._aggregatableAspect).OnCloned((PostSharp.Aspects.ICloneAwareAspect)this._aggregatableAspect);
            ((PostSharp.Aspects.InstanceLevelAspect)target._immutableAspect).OnCloned((PostSharp.Aspects.ICloneAwareAspect)this._immutableAspect);
            return target;
        }

        // Notifies the aggregatable aspect first, then the immutability aspect in its client role.
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
        protected virtual void OnInstanceConstructed()
        {
            _aggregatableAspect.OnInstanceConstructed();
            ((PostSharp.Patterns.Model.AggregatableClientAttribute)_immutableAspect).OnInstanceConstructed();
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
        static DependencySpec()
        {
            // The static constructor runs before the first instance is created, so the
            // AspectBindings values read in the constructor come after this call.
            PostSharp.ImplementationDetails.AspectBindings.DependencySpecAspects.Initialize();
        }
    }
}
