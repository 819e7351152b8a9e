// Stand-in for the aspect framework's pattern libraries (PostSharp.Patterns.*): threading models, the
// aggregation model, contracts and dynamic advising. Nothing weaves them into classes here: the aspects
// hold a parent and answer queries as plain objects, and thread checks do not run.
using System;
using System.Collections.Generic;
using PostSharp.Aspects;

namespace PostSharp
{
    /// <summary>Casts that the weaver checks at build time: here a plain run-time cast.</summary>
    public static class Post
    {
        public static TTarget Cast<TSource, TTarget>( TSource source ) where TSource : class where TTarget : class => (TTarget) (object) source;

        public static T GetMutableThis<T>( T value ) => value;

        public static bool IsNull<T>( T value ) where T : class => value == null;
    }
}

namespace PostSharp.Patterns
{
    public class AssertionFailedException : Exception
    {
        public AssertionFailedException() : base( "Assertion failed." ) { }

        public AssertionFailedException( string message ) : base( message ) { }

        public AssertionFailedException( string message, Exception inner ) : base( message, inner ) { }
    }
}

namespace PostSharp.Patterns.DynamicAdvising
{
    public interface IQueryInterface
    {
        T QueryInterface<T>() where T : class;
    }
}

namespace PostSharp.Patterns.Contracts
{
    [AttributeUsage( AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.ReturnValue )]
    public class LocationContractAttribute : Attribute
    {
        public string? ErrorMessage { get; set; }
    }

    public sealed class RequiredAttribute : LocationContractAttribute { }

    public sealed class NotNullAttribute : LocationContractAttribute { }

    public sealed class NotEmptyAttribute : LocationContractAttribute { }

    public sealed class PositiveAttribute : LocationContractAttribute { }

    public sealed class StrictlyPositiveAttribute : LocationContractAttribute { }
}

namespace PostSharp.Patterns.Model
{
    public enum RelationshipKind { Default, Child, Reference, Parent, Composition, DependencyComposition }

    [Flags]
    public enum ChildVisitorOptions { None = 0, IgnoreWeakReferences = 1, RecursiveVisit = 2 }

    public delegate bool ChildVisitor( object child, ChildInfo childInfo, object? state );

    /// <summary>How a child is held by its parent: the field or property and the relationship.</summary>
    public sealed class ChildInfo
    {
        public ChildInfo( string? memberName, RelationshipKind relationship = RelationshipKind.Child )
        {
            this.MemberName = memberName;
            this.Relationship = relationship;
        }

        public string? MemberName { get; }

        public RelationshipKind Relationship { get; }
    }

    public sealed class RelationshipInfo
    {
        public RelationshipInfo( string? parentMemberName, RelationshipKind kind = RelationshipKind.Child )
        {
            this.ParentMemberName = parentMemberName;
            this.Kind = kind;
        }

        public string? ParentMemberName { get; }

        public RelationshipKind Kind { get; }
    }

    public class AncestorChangedEventArgs : EventArgs
    {
        public AncestorChangedEventArgs( object? oldAncestor, object? newAncestor )
        {
            this.OldAncestor = oldAncestor;
            this.NewAncestor = newAncestor;
        }

        public object? OldAncestor { get; }

        public object? NewAncestor { get; }
    }

    public interface IAttacher
    {
    }

    public interface IAggregatable
    {
        object? Parent { get; }

        RelationshipKind ParentRelationship { get; }

        event EventHandler ParentChanged;

        event EventHandler<AncestorChangedEventArgs> AncestorChanged;

        bool VisitChildren( ChildVisitor visitor, ChildVisitorOptions options = ChildVisitorOptions.None, object? state = null );
    }

    public interface IAttachable : IAggregatable
    {
        bool AttachToParent( RelationshipInfo relationshipInfo, IAttacher? attacher = null, object? attacherState = null );

        bool DetachFromParent();

        void OnDeserialization( object caller );
    }

    [AttributeUsage( AttributeTargets.Field | AttributeTargets.Property )]
    public sealed class ChildAttribute : Attribute
    {
        public RelationshipKind ItemsRelationship { get; set; }

        public bool DisableBehaviorPropagation { get; set; }
    }

    [AttributeUsage( AttributeTargets.Field | AttributeTargets.Property )]
    public sealed class ReferenceAttribute : Attribute { }

    [AttributeUsage( AttributeTargets.Field | AttributeTargets.Property )]
    public sealed class ParentAttribute : Attribute { }

    [AttributeUsage( AttributeTargets.All )]
    public sealed class SafeForDependencyAnalysisAttribute : Attribute { }

    /// <summary>Aspect of a class that takes part in a parent-child tree: it holds the parent.</summary>
    public class AggregatableAttribute : InstanceLevelAspect, IAttachable
    {
        private object? _parent;
        private RelationshipKind _relationship;

        public event EventHandler? ParentChanged;

        public event EventHandler<AncestorChangedEventArgs>? AncestorChanged;

        object? IAggregatable.Parent => this._parent;

        RelationshipKind IAggregatable.ParentRelationship => this._relationship;

        bool IAttachable.AttachToParent( RelationshipInfo relationshipInfo, IAttacher? attacher, object? attacherState )
        {
            if ( this._parent != null )
            {
                return false;
            }

            this._parent = attacherState ?? attacher;
            this._relationship = relationshipInfo.Kind;
            this.OnParentChanged();
            return true;
        }

        bool IAttachable.DetachFromParent()
        {
            if ( this._parent == null )
            {
                return false;
            }

            this._parent = null;
            this.OnParentChanged();
            return true;
        }

        void IAttachable.OnDeserialization( object caller ) { }

        public virtual void OnChildAttached( object child, ChildInfo childInfo ) { }

        public virtual void OnChildDetached( object child, ChildInfo childInfo ) { }

        public virtual bool VisitChildren( ChildVisitor visitor, ChildVisitorOptions options = ChildVisitorOptions.None, object? state = null ) => this.VisitChildrenCore( visitor, options, state );

        public virtual bool VisitChildrenCore( ChildVisitor visitor, ChildVisitorOptions options, object? state ) => true;

        public virtual void OnAncestorChanged( AncestorChangedEventArgs args ) => this.AncestorChanged?.Invoke( this.Instance ?? this, args );

        public virtual void OnParentChanged() => this.ParentChanged?.Invoke( this.Instance ?? this, EventArgs.Empty );

        public AggregatableAttribute __GetCanonicalAggregatableAttribute() => this;

        public virtual void OnInstanceConstructed() { }

        // The methods of the woven class that the weaver hands to the aspect, and the bindings of its children.
        public Func<ChildVisitor, ChildVisitorOptions, object?, bool>? VisitChildrenBaseMethod { get; set; }
        public Func<ChildVisitor, ChildVisitorOptions, object?, bool>? VisitChildrenVirtualMethod { get; set; }
        public Action? OnParentChangedBaseMethod { get; set; }
        public Action? OnParentChangedMethod { get; set; }
        public Action<AncestorChangedEventArgs>? OnAncestorChangedMethod { get; set; }
        public Action<object?, ChildInfo>? OnChildAttachedMethod { get; set; }
        public Action<object?, ChildInfo>? OnChildDetachedMethod { get; set; }
        public Func<AggregatableAttribute>? __GetCanonicalAggregatableAttributeMethod { get; set; }
        public List<ILocationBinding>? ChildrenBindings { get; set; }

        public void RuntimeInitializeInstance( Aspects.Advices.AspectInitializationReason reason ) { }

        public void OnAspectsInitialized( Aspects.Advices.AspectInitializationReason reason ) { }

        /// <summary>Woven where a child field or property is set: the value is stored through the binding.</summary>
        public void OnSetValue<T>( Aspects.Internals.LocationBinding<T> binding, T value, Reflection.DeclarationIdentifier declaration )
        {
            var instance = this.Instance!;
            binding.SetValue( ref instance, Aspects.Arguments.Empty, value, null! );
        }
    }

    /// <summary>Base of the aspects that need their class to be aggregatable.</summary>
    public abstract class AggregatableClientAttribute : InstanceLevelAspect
    {
        public virtual void OnChildAttached( object child, ChildInfo childInfo ) { }

        public virtual void OnInstanceConstructed() { }

        // The methods of the woven class that the weaver hands to the aspect.
        public Action<object?, ChildInfo>? OnChildAttachedBaseMethod { get; set; }
        public Func<ChildVisitor, ChildVisitorOptions, object?, bool>? VisitChildrenMethod { get; set; }

        public void InitializeAspectInstance( Aspects.Advices.AspectInitializationReason reason ) { }

        public void OnAspectsInitialized( Aspects.Advices.AspectInitializationReason reason ) { }
    }

    /// <summary>Raises the change notification of a property by hand, for what the weaver does not see.</summary>
    public static class NotifyPropertyChangedServices
    {
        public static void SignalPropertyChanged( object instance, string propertyName )
        {
            for ( var type = instance.GetType(); type != null; type = type.BaseType )
            {
                if ( type.GetField( "PropertyChanged", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic ) is { } field )
                {
                    ( field.GetValue( instance ) as System.ComponentModel.PropertyChangedEventHandler )?.Invoke( instance, new System.ComponentModel.PropertyChangedEventArgs( propertyName ) );

                    return;
                }
            }
        }
    }

    public sealed class NotifyPropertyChangedAttribute : InstanceLevelAspect
    {
        public bool PreventFalsePositives { get; set; }
    }

    [AttributeUsage( AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Class )]
    public sealed class IgnoreAutoChangeNotificationAttribute : Attribute { }
}

namespace PostSharp.Patterns.Threading
{
    /// <summary>Marks a member that may be read from any thread without the threading model's checks.</summary>
    [AttributeUsage( AttributeTargets.All )]
    public sealed class SafeForIntrospectionAttribute : Attribute
    {
    }

    /// <summary>Runs the calls that are made to an object.</summary>
    public interface IDispatcher
    {
    }

    /// <summary>
    /// The dispatcher of an actor. The weaver, which queues the calls of an actor, is not rebuilt: calls run at
    /// once, so the queue is always empty.
    /// </summary>
    public abstract class ActorDispatcher : IDispatcher
    {
        protected bool IsQueueEmpty => true;

        /// <summary>Called when the last queued call has run.</summary>
        protected virtual void OnQueueEmpty()
        {
        }
    }

    public interface IConcurrencyController
    {
    }

    public interface IThreadAware
    {
        IConcurrencyController? ConcurrencyController { get; }

        void OnParentControllerChanged( IConcurrencyController? parentController );
    }

    public interface IThreadAwareImplementationProvider
    {
        IThreadAware __ThreadAwareImplementation { get; }
    }

    public interface IImmutable : IThreadAware
    {
    }

    public interface IFreezable : IThreadAware
    {
        void Freeze();
    }

    /// <summary>Base of the threading-model aspects. Without the weaver no thread check runs.</summary>
    public abstract class ThreadAwareAttribute : Model.AggregatableClientAttribute, IThreadAware, IThreadAwareImplementationProvider, DynamicAdvising.IQueryInterface
    {
        /// <summary>Woven at the entry of each member; no access control runs here, so the token holds nothing.</summary>
        public void OnMethodEntry( Reflection.DeclarationIdentifier member, object instance, out ConcurrentAccessToken token ) => token = ConcurrentAccessToken.Null;

        public static void OnMethodSuccess( ref ConcurrentAccessToken token ) => token.Complete();

        public static void OnMethodException( ref ConcurrentAccessToken token ) => token.Complete();

        public IConcurrencyController? ConcurrencyController { get; private set; }

        public IThreadAware __ThreadAwareImplementation => this;

        public void OnParentControllerChanged( IConcurrencyController? parentController ) => this.ConcurrencyController = parentController;

        public virtual void OnParentChanged() { }

        public ThreadAwareAttribute __GetThreadAwareImpl() => this;

        public object? QueryInterface( Type type ) => type.IsInstanceOfType( this.Instance ) ? this.Instance : type.IsInstanceOfType( this ) ? this : null;

        public T QueryInterface<T>() where T : class => (T) this.QueryInterface( typeof(T) )!;

        // The methods of the woven class that the weaver hands to the aspect.
        public Func<ThreadAwareAttribute>? __GetThreadAwareImplMethodBase { get; set; }
        public Func<ThreadAwareAttribute>? __GetThreadAwareImplMethod { get; set; }
        public Func<Type?, object?>? BaseQueryInterface { get; set; }
        public Func<Type?, object?>? QueryInterfaceMethod { get; set; }
        public Action? BaseFinalizeMethod { get; set; }
        public Action? OnParentChangedMethod { get; set; }
    }

    /// <summary>Base of the threading models whose objects cannot be changed from another thread.</summary>
    public abstract class ReadOnlyThreadAwareAttribute : ThreadAwareAttribute
    {
    }

    public sealed class ImmutableAttribute : ReadOnlyThreadAwareAttribute { }

    public enum ObjectAccessLevel { None, Read, UpgradeableRead, Write }

    /// <summary>A held access to a thread-aware object; completing it releases the access.</summary>
    public struct ConcurrentAccessToken
    {
        private IDisposable? _release;

        public static ConcurrentAccessToken Null => default;

        internal ConcurrentAccessToken( IDisposable release ) => this._release = release;

        public bool IsNull => this._release == null;

        public void Complete()
        {
            this._release?.Dispose();
            this._release = null;
        }
    }

    public sealed class ActorAttribute : ThreadAwareAttribute { }

    [AttributeUsage( AttributeTargets.Class | AttributeTargets.Struct )]
    public sealed class ThreadUnsafeAttribute : Attribute { }

    public sealed class FreezableAttribute : ThreadAwareAttribute { }

    public sealed class ThreadAffineAttribute : ThreadAwareAttribute { }

    public sealed class SynchronizedAttribute : ThreadAwareAttribute { }

    public sealed class ReaderWriterSynchronizedAttribute : ThreadAwareAttribute { }

    [AttributeUsage( AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Constructor )]
    public sealed class ExplicitlySynchronizedAttribute : Attribute { }

    [AttributeUsage( AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Event | AttributeTargets.Constructor )]
    public sealed class EntryPointAttribute : Attribute { }

    [AttributeUsage( AttributeTargets.Method | AttributeTargets.Property )]
    public sealed class ReaderAttribute : Attribute { }

    [AttributeUsage( AttributeTargets.Method | AttributeTargets.Property )]
    public sealed class WriterAttribute : Attribute { }

    /// <summary>Dispatches a method to the object's synchronization context; here the call proceeds where it is.</summary>
    public sealed class DispatchedAttribute : MethodInterceptionAspect
    {
        public DispatchedAttribute() { }

        public DispatchedAttribute( bool isAsync ) => this.IsAsync = isAsync;

        public bool IsAsync { get; }
    }

    [AttributeUsage( AttributeTargets.Method )]
    public sealed class BackgroundAttribute : MethodInterceptionAspect { }
}

namespace PostSharp.Patterns.Collections
{
    /// <summary>
    /// Dictionary whose changes the weaver can observe: here a plain dictionary whose replacing of a value goes
    /// through <see cref="SetItem"/>, which a derived class can override.
    /// </summary>
    public class AdvisableDictionary<TKey, TValue> : IDictionary<TKey, TValue>, IReadOnlyDictionary<TKey, TValue>
    {
        private readonly Dictionary<TKey, TValue> _items;

        public AdvisableDictionary() => this._items = new Dictionary<TKey, TValue>();

        public AdvisableDictionary( int capacity ) => this._items = new Dictionary<TKey, TValue>( capacity );

        public AdvisableDictionary( IEqualityComparer<TKey> comparer ) => this._items = new Dictionary<TKey, TValue>( comparer );

        public AdvisableDictionary( IDictionary<TKey, TValue> dictionary ) => this._items = new Dictionary<TKey, TValue>( dictionary );

        public TValue this[ TKey key ]
        {
            get => this._items[key];
            set
            {
                if ( this._items.TryGetValue( key, out var oldValue ) )
                {
                    this.SetItem( key, value, oldValue );
                }
                else
                {
                    this._items.Add( key, value );
                }
            }
        }

        /// <summary>Replaces the value of an existing key.</summary>
        protected virtual void SetItem( TKey key, TValue value, TValue oldValue ) => this._items[key] = value;

        public ICollection<TKey> Keys => this._items.Keys;

        public ICollection<TValue> Values => this._items.Values;

        IEnumerable<TKey> IReadOnlyDictionary<TKey, TValue>.Keys => this._items.Keys;

        IEnumerable<TValue> IReadOnlyDictionary<TKey, TValue>.Values => this._items.Values;

        public int Count => this._items.Count;

        public bool IsReadOnly => false;

        public void Add( TKey key, TValue value ) => this._items.Add( key, value );

        public void Add( KeyValuePair<TKey, TValue> item ) => this._items.Add( item.Key, item.Value );

        public bool ContainsKey( TKey key ) => this._items.ContainsKey( key );

        public bool Contains( KeyValuePair<TKey, TValue> item ) => ( (ICollection<KeyValuePair<TKey, TValue>>) this._items ).Contains( item );

        public bool Remove( TKey key ) => this._items.Remove( key );

        public bool Remove( KeyValuePair<TKey, TValue> item ) => ( (ICollection<KeyValuePair<TKey, TValue>>) this._items ).Remove( item );

        public bool TryGetValue( TKey key, out TValue value ) => this._items.TryGetValue( key, out value! );

        public void Clear() => this._items.Clear();

        public void CopyTo( KeyValuePair<TKey, TValue>[] array, int arrayIndex ) => ( (ICollection<KeyValuePair<TKey, TValue>>) this._items ).CopyTo( array, arrayIndex );

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => this._items.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => this._items.GetEnumerator();
    }

    public static class AdvisableCollectionExtensions
    {
        public static AdvisableCollection<T> ToAdvisableCollection<T>( this IEnumerable<T> items ) => new( items );
    }

    /// <summary>Collection whose changes the weaver can observe; here a plain list.</summary>
    public class AdvisableCollection<T> : List<T>
    {
        public AdvisableCollection() { }

        public AdvisableCollection( int capacity ) : base( capacity ) { }

        public AdvisableCollection( IEnumerable<T> items ) : base( items ) { }
    }

    /// <summary>Keyed collection whose changes the weaver can observe; here a plain keyed collection.</summary>
    public abstract class AdvisableKeyedCollection<TKey, TItem> : System.Collections.ObjectModel.KeyedCollection<TKey, TItem>
    {
        public bool TryGetValue( TKey key, out TItem item )
        {
            if ( this.Contains( key ) )
            {
                item = this[key];

                return true;
            }

            item = default!;

            return false;
        }
    }

    /// <summary>Hash set whose changes the weaver can observe; here a plain hash set.</summary>
    public class AdvisableHashSet<T> : HashSet<T>
    {
        public AdvisableHashSet() { }

        public AdvisableHashSet( IEnumerable<T> items ) : base( items ) { }

        public AdvisableHashSet( IEqualityComparer<T> comparer ) : base( comparer ) { }
    }
}

namespace PostSharp.Patterns.Caching
{
    using System.Threading.Tasks;

    /// <summary>The caching service of the pattern library: nothing is cached here, so there is nothing to invalidate.</summary>
    public static class CachingServices
    {
        public static CachingInvalidation Invalidation { get; } = new();

        public sealed class CachingInvalidation
        {
            public Task InvalidateAsync( object value ) => Task.CompletedTask;
        }
    }
}
