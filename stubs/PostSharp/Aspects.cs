// Stand-in for the aspect framework's aspect base classes and advice arguments (PostSharp.Aspects).
// Nothing weaves these: an args object does the plain work of calling the target by reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using PostSharp.Extensibility;
using PostSharp.Reflection;

namespace PostSharp.Aspects
{
    public interface IAspect
    {
    }

    public interface ICloneAwareAspect
    {
    }

    public interface IAspectProvider
    {
        IEnumerable<AspectInstance> ProvideAspects( object targetElement );
    }

    public abstract class Aspect : MulticastAttribute, IAspect
    {
    }

    public sealed class AspectInfo
    {
    }

    /// <summary>An aspect to put on a target, given as an instance or as a construction.</summary>
    public sealed class AspectInstance
    {
        public AspectInstance( object targetElement, IAspect aspect )
        {
            this.TargetElement = targetElement;
            this.Aspect = aspect;
        }

        public AspectInstance( object targetElement, ObjectConstruction aspectConstruction )
        {
            this.TargetElement = targetElement;
            this.AspectConstruction = aspectConstruction;
        }

        public object TargetElement { get; }

        public IAspect? Aspect { get; }

        public ObjectConstruction? AspectConstruction { get; }
    }

    public abstract class TypeLevelAspect : Aspect
    {
        public virtual bool CompileTimeValidate( Type type ) => true;

        public virtual void CompileTimeInitialize( Type type, AspectInfo aspectInfo ) { }

        public virtual void RuntimeInitialize( Type type ) { }
    }

    public abstract class InstanceLevelAspect : TypeLevelAspect, ICloneAwareAspect
    {
        public object? Instance { get; set; }

        public virtual object CreateInstance( AdviceArgs adviceArgs )
        {
            var copy = (InstanceLevelAspect) this.MemberwiseClone();
            copy.Instance = adviceArgs.Instance;
            return copy;
        }

        public virtual void OnCloned( ICloneAwareAspect source ) { }

        public virtual void RuntimeInitializeInstance() { }
    }

    public abstract class MethodLevelAspect : Aspect
    {
        public virtual bool CompileTimeValidate( MethodBase method ) => true;

        public virtual void CompileTimeInitialize( MethodBase method, AspectInfo aspectInfo ) { }

        public virtual void RuntimeInitialize( MethodBase method ) { }
    }

    public abstract class MethodInterceptionAspect : MethodLevelAspect
    {
        public virtual void OnInvoke( MethodInterceptionArgs args ) => args.Proceed();

        public virtual Task OnInvokeAsync( MethodInterceptionArgs args ) => args.ProceedAsync();
    }

    public abstract class OnMethodBoundaryAspect : MethodLevelAspect
    {
        public virtual void OnEntry( MethodExecutionArgs args ) { }

        public virtual void OnExit( MethodExecutionArgs args ) { }

        public virtual void OnSuccess( MethodExecutionArgs args ) { }

        public virtual void OnException( MethodExecutionArgs args ) { }

        public virtual void OnResume( MethodExecutionArgs args ) { }

        public virtual void OnYield( MethodExecutionArgs args ) { }
    }

    public abstract class OnExceptionAspect : MethodLevelAspect
    {
        public virtual void OnException( MethodExecutionArgs args ) { }

        public virtual Type? GetExceptionType( MethodBase targetMethod ) => null;
    }

    public abstract class LocationLevelAspect : Aspect
    {
        public virtual bool CompileTimeValidate( LocationInfo locationInfo ) => true;

        public virtual void CompileTimeInitialize( LocationInfo targetLocation, AspectInfo aspectInfo ) { }

        public virtual void RuntimeInitialize( LocationInfo locationInfo ) { }
    }

    public abstract class LocationInterceptionAspect : LocationLevelAspect
    {
        public virtual void OnGetValue( LocationInterceptionArgs args ) => args.ProceedGetValue();

        public virtual void OnSetValue( LocationInterceptionArgs args ) => args.ProceedSetValue();
    }

    public abstract class EventLevelAspect : Aspect
    {
        public virtual bool CompileTimeValidate( EventInfo targetEvent ) => true;

        public virtual void RuntimeInitialize( EventInfo eventInfo ) { }
    }

    public abstract class EventInterceptionAspect : EventLevelAspect
    {
        public virtual void OnAddHandler( EventInterceptionArgs args ) => args.ProceedAddHandler();

        public virtual void OnRemoveHandler( EventInterceptionArgs args ) => args.ProceedRemoveHandler();

        public virtual void OnInvokeHandler( EventInterceptionArgs args ) => args.ProceedInvokeHandler();
    }

    /// <summary>Arguments of a method or handler call.</summary>
    public class Arguments : List<object?>
    {
        /// <summary>
        /// Unlike the library's abstract Arguments, whose number of values is set by the method it
        /// belongs to, this stub is a plain List: its count is just the number of values given or
        /// added, and the typed subclasses further down get their slots by adding null entries in
        /// their constructors.
        /// </summary>
        public static readonly Arguments Empty = new();

        public Arguments() { }

        public Arguments( IEnumerable<object?> values ) : base( values ) { }

        public static Arguments Create( params object?[] values ) => new( values );

        public object?[] ToArray() => base.ToArray();

        public object? GetArgument( int index ) => this[index];

        public void SetArgument( int index, object? value ) => this[index] = value;
    }

    public enum FlowBehavior { Default, Continue, RethrowException, Return, ThrowException, Yield }

    /// <summary>Tells a woven constructor whether it is the most derived one.</summary>
    public readonly struct ConstructorDepth
    {
        private readonly int _depth;

        public ConstructorDepth( int depth ) => this._depth = depth;

        public bool IsZero => this._depth == 0;

        public ConstructorDepth Increment() => new( this._depth + 1 );
    }

    public class AdviceArgs
    {
        public AdviceArgs( object? instance ) => this.Instance = instance;

        public object? Instance { get; set; }
    }

    public class MethodExecutionArgs : AdviceArgs
    {
        public MethodExecutionArgs( object? instance, Arguments arguments ) : base( instance ) => this.Arguments = arguments;

        public MethodBase? Method { get; set; }

        public Arguments Arguments { get; }

        public object? ReturnValue { get; set; }

        public Exception? Exception { get; set; }

        public FlowBehavior FlowBehavior { get; set; }

        public object? MethodExecutionTag { get; set; }

        public object? YieldValue { get; set; }
    }

    /// <summary>Arguments of an intercepted call. Proceeding calls the target method by reflection.</summary>
    public class MethodInterceptionArgs : AdviceArgs
    {
        public MethodInterceptionArgs( object? instance, MethodBase method, Arguments arguments ) : base( instance )
        {
            this.Method = method;
            this.Arguments = arguments;
        }

        public MethodBase Method { get; set; }

        public Arguments Arguments { get; }

        public object? ReturnValue { get; set; }

        public object? AwaitableResult { get; set; }

        public bool IsAsync => this.Method is MethodInfo m && typeof(Task).IsAssignableFrom( m.ReturnType );

        public virtual void Proceed() => this.ReturnValue = this.Invoke( this.Arguments );

        public virtual async Task ProceedAsync()
        {
            this.Proceed();

            if ( this.ReturnValue is Task task )
            {
                await task;
                var resultProperty = task.GetType().GetProperty( "Result" );
                this.AwaitableResult = resultProperty != null && resultProperty.PropertyType.Name != "VoidTaskResult" ? resultProperty.GetValue( task ) : null;
            }
        }

        public virtual object? Invoke( Arguments arguments )
        {
            try
            {
                return this.Method.Invoke( this.Instance, arguments.ToArray() );
            }
            catch ( TargetInvocationException e ) when ( e.InnerException != null )
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture( e.InnerException ).Throw();
                throw;
            }
        }
    }

    public interface ILocationBinding
    {
        object? GetValue( ref object? instance, Arguments index );

        void SetValue( ref object? instance, Arguments index, object? value );
    }

    public interface ILocationBinding<T>
    {
        T GetValue( ref object instance, Arguments index );

        void SetValue( ref object instance, Arguments index, T value );
    }

    public class LocationInterceptionArgs : AdviceArgs
    {
        private readonly LocationInfo _location;

        public LocationInterceptionArgs( object? instance, LocationInfo location ) : base( instance ) => this._location = location;

        public virtual LocationInfo CurrentLocation => this._location;

        public virtual string CurrentLocationName => this._location.Name;

        public LocationInfo Location => this.CurrentLocation;

        public virtual object? Value { get; set; }

        public string LocationName => this.CurrentLocationName;

        public virtual void ProceedGetValue() => this.Value = this.Location.GetValue( this.Instance );

        public virtual void ProceedSetValue() => this.Location.SetValue( this.Instance, this.Value );

        public object? GetCurrentValue() => this.Location.GetValue( this.Instance );

        public void SetNewValue( object? value ) => this.Location.SetValue( this.Instance, value );
    }

    public interface IEventBinding
    {
        object? InvokeHandler( ref object? instance, Delegate handler, Arguments arguments );
    }

    /// <summary>Arguments of an intercepted event: the handler and the arguments it is called with.</summary>
    public class EventInterceptionArgs : AdviceArgs, IEventBinding
    {
        public EventInterceptionArgs( object? instance, EventInfo @event, Delegate handler, Arguments arguments ) : base( instance )
        {
            this.Event = @event;
            this.Handler = handler;
            this.Arguments = arguments;
        }

        public EventInfo Event { get; }

        public Delegate Handler { get; }

        public Arguments Arguments { get; }

        public object? ReturnValue { get; set; }

        public IEventBinding Binding => this;

        public void ProceedAddHandler() => this.Event.AddEventHandler( this.Instance, this.Handler );

        public void ProceedRemoveHandler() => this.Event.RemoveEventHandler( this.Instance, this.Handler );

        public void ProceedInvokeHandler()
        {
            var instance = this.Instance;
            this.ReturnValue = this.InvokeHandler( ref instance, this.Handler, this.Arguments );
        }

        public object? InvokeHandler( ref object? instance, Delegate handler, Arguments arguments ) => handler.DynamicInvoke( arguments.ToArray() );
    }

    [AttributeUsage( AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Assembly, AllowMultiple = true )]
    public sealed class LinesOfCodeAvoidedAttribute : Attribute
    {
        public LinesOfCodeAvoidedAttribute( int linesOfCodeAvoided ) => this.LinesOfCodeAvoided = linesOfCodeAvoided;

        public int LinesOfCodeAvoided { get; }
    }
}

namespace PostSharp.Aspects.Internals
{
    using PostSharp.Reflection;

    /// <summary>Woven access to a field or property, without the aspects.</summary>
    public abstract class LocationBinding<T> : ILocationBinding<T>, ILocationBinding
    {
        object? ILocationBinding.GetValue( ref object? instance, Arguments index ) => this.GetValue( ref instance!, index, null! );

        void ILocationBinding.SetValue( ref object? instance, Arguments index, object? value ) => this.SetValue( ref instance!, index, (T) value!, null! );

        public abstract DeclarationIdentifier DeclarationIdentifier { get; }

        public abstract LocationInfo LocationInfo { get; }

        public abstract T GetValue( ref object instance, Arguments index, object aspectArgs );

        public abstract void SetValue( ref object instance, Arguments index, T value, object aspectArgs );

        T ILocationBinding<T>.GetValue( ref object instance, Arguments index ) => this.GetValue( ref instance, index, null! );

        void ILocationBinding<T>.SetValue( ref object instance, Arguments index, T value ) => this.SetValue( ref instance, index, value, null! );
    }

    /// <summary>Woven call of a method, without the aspects.</summary>
    public abstract class MethodBinding
    {
        public abstract void Invoke( ref object? instance, Arguments arguments, object aspectArgs );
    }

    /// <summary>Woven call of an async method, without the aspects.</summary>
    public abstract class AsyncMethodBinding
    {
        public abstract System.Threading.Tasks.Task InvokeAsync( ref object? instance, Arguments arguments, object? aspectArgs );
    }

    /// <summary>The arguments of a woven call, typed.</summary>
    public sealed class Arguments<T0> : Arguments
    {
        public Arguments() => this.Add( default );

        public T0 Arg0 { get => (T0) this[0]!; set => this[0] = value; }
    }

    public sealed class Arguments<T0, T1> : Arguments
    {
        public Arguments()
        {
            this.Add( default );
            this.Add( default );
        }

        public T0 Arg0 { get => (T0) this[0]!; set => this[0] = value; }

        public T1 Arg1 { get => (T1) this[1]!; set => this[1] = value; }
    }

    /// <summary>Arguments of an intercepted call in woven code: proceeding goes through the binding.</summary>
    public sealed class MethodInterceptionArgsImpl : MethodInterceptionArgs
    {
        public MethodInterceptionArgsImpl( object? instance, Arguments arguments ) : base( instance, null!, arguments ) { }

        public DeclarationIdentifier DeclarationIdentifier { get; set; }

        public MethodBinding TypedBinding { get; set; } = null!;

        public override void Proceed()
        {
            var instance = this.Instance;
            this.TypedBinding.Invoke( ref instance, this.Arguments, this );
        }
    }

    /// <summary>Arguments of an intercepted async call in woven code: proceeding goes through the binding.</summary>
    public sealed class AsyncMethodInterceptionArgsImpl : MethodInterceptionArgs
    {
        public AsyncMethodInterceptionArgsImpl( object? instance, Arguments arguments ) : base( instance, null!, arguments ) { }

        public DeclarationIdentifier DeclarationIdentifier { get; set; }

        public AsyncMethodBinding TypedBinding { get; set; } = null!;

        public override void Proceed() => this.ReturnValue = this.ProceedAsync();

        public override System.Threading.Tasks.Task ProceedAsync()
        {
            var instance = this.Instance;

            return this.TypedBinding.InvokeAsync( ref instance, this.Arguments, this );
        }
    }

    /// <summary>Arguments of an intercepted location access in woven code: proceeding goes through the binding.</summary>
    public sealed class LocationInterceptionArgsImpl<T> : LocationInterceptionArgs
    {
        public LocationInterceptionArgsImpl( object instance, Arguments index ) : base( instance, null! ) => this.Index = index;

        public Arguments Index { get; }

        public new LocationInfo Location { get => this._location ?? this.TypedBinding.LocationInfo; set => this._location = value; }

        private LocationInfo? _location;

        public LocationBinding<T> TypedBinding { get; set; } = null!;

        public new string LocationName { get; set; } = "";

        public T TypedValue { get; set; } = default!;

        public override object? Value { get => this.TypedValue; set => this.TypedValue = (T) value!; }

        public override LocationInfo CurrentLocation => this.Location;

        public override string CurrentLocationName => this.LocationName;

        public override void ProceedGetValue()
        {
            var instance = this.Instance!;
            this.TypedValue = this.TypedBinding.GetValue( ref instance, this.Index, this );
        }

        public override void ProceedSetValue()
        {
            var instance = this.Instance!;
            this.TypedBinding.SetValue( ref instance, this.Index, this.TypedValue, this );
        }
    }
}
