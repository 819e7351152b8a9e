/*
 * Stores two advanced option values, a debugger-log flag and a delay after symbol file changes,
 * and sends every read and write of them through a synchronization aspect and a separate option
 * aspect for each property. Each public accessor first enters the synchronized aspect, then fills
 * a location-interception argument object with the property name, its location and its binding
 * singleton, and hands it to that property's option aspect. The backing fields are reached only
 * through the nested binding classes, which call the private Get/Set helpers. Success or failure
 * is always reported back to the synchronized aspect before the accessor returns or rethrows. The
 * static constructor runs AdvancedOptionsAspects.Initialize before any instance or accessor is
 * used.
 */
namespace PostSharp.VisualStudio.Package.Services.Configuration
{
    using System;
    using PostSharp;
    using PostSharp.Extensibility;
    using PostSharp.Aspects;
    using PostSharp.Aspects.Internals;
    using System.Runtime.CompilerServices;
    using System.Reflection;
    using PostSharp.Aspects.Advices;
    using PostSharp.Patterns.Model;
    using PostSharp.Reflection;
    using PostSharp.Patterns.Threading;
    using PostSharp.Patterns.Collections;
    
    [PostSharp.Extensibility.HasInheritedAttributeAttribute(new long[] { -3866675270366756582L, 5270639911232372825L, -3866675270366756414L })]
    [PostSharp.Patterns.Threading.SynchronizedAttribute(AttributeId=-3866675270366756457L, AttributePriority=268435456)]
    [PostSharp.Aspects.Internals.HasOnInstanceConstructedAttribute()]
    partial class AdvancedOptions : Options, PostSharp.VisualStudio.Abstractions.Options.IAdvancedOptions, PostSharp.VisualStudio.Abstractions.Options.IOptions, PostSharp.VisualStudio.Abstractions.DependencyInjection.IAsyncInitializedService
    {
        
        // Backing value for DebuggerLogEnabled; in this code it is read and written only by
        // GetDebuggerLogEnabled and SetDebuggerLogEnabled, which the binding class calls.
        bool debuggerLogEnabled;
        
        // Backing value for DelayAfterSymbolFileChanged; no range check happens at this level, so
        // any int, including zero or a negative number, is stored as given.
        int delayAfterSymbolFileChanged;
        
        // Aspect references are marked NonSerialized so serializers that honor the attribute write
        // only the option values and skip these objects.
        [System.NonSerialized()]
        PostSharp.VisualStudio.Abstractions.DependencyInjection.AsyncInitializedObjectAspect asyncInitializedObjectAspect;
        
        // Used under several casts: as ThreadAwareAttribute for entry/exit tracking, parent
        // changes and QueryInterface, and as AggregatableClientAttribute for child attachment and
        // construction.
        [System.NonSerialized()]
        PostSharp.Patterns.Threading.SynchronizedAttribute synchronizedAspect;
        // Handles child visiting and the aggregatable parent-change hook.
        [System.NonSerialized()]
        PostSharp.Patterns.Model.AggregatableAttribute aggregatableAspect;
        public bool DebuggerLogEnabled
        {
            [DebuggerAspectGeneratedCode()]
            get {
                {
                    // The token set by OnMethodEntry must be handed by ref to exactly one of
                    // OnMethodSuccess or OnMethodException; the try/catch below guarantees one of
                    // the two on every path.
                    PostSharp.Patterns.Threading.ConcurrentAccessToken metadataToken;
                    ((PostSharp.Patterns.Threading.ThreadAwareAttribute)(this.synchronizedAspect)).OnMethodEntry(new PostSharp.Reflection.DeclarationIdentifier(-3866675270356828159L), this, out metadataToken);
                    try {
                        bool result = default(bool);
                        PostSharp.Aspects.Internals.LocationBinding<bool> binding;
                        PostSharp.Aspects.Internals.LocationInterceptionArgsImpl<bool> locationArgs;
                        // A property has no index arguments, so the empty argument set is passed.
                        PostSharp.Aspects.Arguments arguments = PostSharp.Aspects.Arguments.Empty;
                        locationArgs = new PostSharp.Aspects.Internals.LocationInterceptionArgsImpl<bool>(this, arguments);
                        binding = null;
                        // Only the getter sets Location; the setter fills the binding, name and
                        // value.
                        locationArgs.Location = PostSharp.ImplementationDetails.AspectInitializers.AdvancedOptionsAspects.DebuggerLogEnabledLocation;
                        // The binding singleton gives access to the field: its GetValue and
                        // SetValue call the private accessors further down.
                        locationArgs.TypedBinding = PostSharp.VisualStudio.Package.Services.Configuration.AdvancedOptions.DebuggerLogEnabledBinding.singleton;
                        locationArgs.LocationName = "DebuggerLogEnabled";
                        // The value returned is whatever the option aspect leaves in TypedValue,
                        // so it need not equal the backing field.
                        PostSharp.ImplementationDetails.AspectInitializers.AdvancedOptionsAspects.DebuggerLogEnabledOptionAspect.OnGetValue(locationArgs);
                        result = locationArgs.TypedValue;
                        // Success is reported only after the value is obtained, so an exception
                        // from OnGetValue goes to OnMethodException instead.
                        PostSharp.Patterns.Threading.ThreadAwareAttribute.OnMethodSuccess(ref metadataToken);
                        return result;
                    } catch (System.Exception) {
                        PostSharp.Patterns.Threading.ThreadAwareAttribute.OnMethodException(ref metadataToken);
                        // A bare throw rethrows the original exception with its stack trace after
                        // the synchronized aspect has been told of the failure.
                        throw;
                    }
                }
            }
            [DebuggerAspectGeneratedCode()]
            set {
                {
                    PostSharp.Patterns.Threading.ConcurrentAccessToken metadataToken;
                    ((PostSharp.Patterns.Threading.ThreadAwareAttribute)(this.synchronizedAspect)).OnMethodEntry(new PostSharp.Reflection.DeclarationIdentifier(-3866675270356828158L), this, out metadataToken);
                    try {
                        PostSharp.Aspects.Internals.LocationBinding<bool> binding;
                        PostSharp.Aspects.Internals.LocationInterceptionArgsImpl<bool> locationArgs;
                        PostSharp.Aspects.Arguments arguments = PostSharp.Aspects.Arguments.Empty;
                        locationArgs = new PostSharp.Aspects.Internals.LocationInterceptionArgsImpl<bool>(this, arguments);
                        binding = null;
                        locationArgs.TypedBinding = PostSharp.VisualStudio.Package.Services.Configuration.AdvancedOptions.DebuggerLogEnabledBinding.singleton;
                        locationArgs.LocationName = "DebuggerLogEnabled";
                        // The setter never writes the field itself; whether the new value is
                        // stored depends on what OnSetValue does with the arguments.
                        locationArgs.TypedValue = value;
                        PostSharp.ImplementationDetails.AspectInitializers.AdvancedOptionsAspects.DebuggerLogEnabledOptionAspect.OnSetValue(locationArgs);
                        PostSharp.Patterns.Threading.ThreadAwareAttribute.OnMethodSuccess(ref metadataToken);
                    } catch (System.Exception) {
                        PostSharp.Patterns.Threading.ThreadAwareAttribute.OnMethodException(ref metadataToken);
                        throw;
                    }
                }
            }
        }
        // Same interception sequence as DebuggerLogEnabled, with int-typed arguments, its own
        // binding singleton and its own option aspect.
        public int DelayAfterSymbolFileChanged
        {
            [DebuggerAspectGeneratedCode()]
            get {
                {
                    PostSharp.Patterns.Threading.ConcurrentAccessToken metadataToken;
                    ((PostSharp.Patterns.Threading.ThreadAwareAttribute)(this.synchronizedAspect)).OnMethodEntry(new PostSharp.Reflection.DeclarationIdentifier(-3866675270356828157L), this, out metadataToken);
                    try {
                        int result = default(int);
                        PostSharp.Aspects.Internals.LocationBinding<int> binding;
                        PostSharp.Aspects.Internals.LocationInterceptionArgsImpl<int> locationArgs;
                        PostSharp.Aspects.Arguments arguments = PostSharp.Aspects.Arguments.Empty;
                        locationArgs = new PostSharp.Aspects.Internals.LocationInterceptionArgsImpl<int>(this, arguments);
                        binding = null;
                        locationArgs.Location = PostSharp.ImplementationDetails.AspectInitializers.AdvancedOptionsAspects.DelayAfterSymbolFileChangedLocation;
                        locationArgs.TypedBinding = PostSharp.VisualStudio.Package.Services.Configuration.AdvancedOptions.DelayAfterSymbolFileChangedBinding.singleton;
                        locationArgs.LocationName = "DelayAfterSymbolFileChanged";
                        // As with the flag, the returned int is the TypedValue left by the option
                        // aspect, not a direct field read.
                        PostSharp.ImplementationDetails.AspectInitializers.AdvancedOptionsAspects.DelayAfterSymbolFileChangedOptionAspect.OnGetValue(locationArgs);
                        result = locationArgs.TypedValue;
                        PostSharp.Patterns.Threading.ThreadAwareAttribute.OnMethodSuccess(ref metadataToken);
                        return result;
                    } catch (System.Exception) {
                        PostSharp.Patterns.Threading.ThreadAwareAttribute.OnMethodException(ref metadataToken);
                        throw;
                    }
                }
            }
            [DebuggerAspectGeneratedCode()]
            set {
                {
                    PostSharp.Patterns.Threading.ConcurrentAccessToken metadataToken;
                    ((PostSharp.Patterns.Threading.ThreadAwareAttribute)(this.synchronizedAspect)).OnMethodEntry(new PostSharp.Reflection.DeclarationIdentifier(-3866675270356828156L), this, out metadataToken);
                    try {
                        PostSharp.Aspects.Internals.LocationBinding<int> binding;
                        PostSharp.Aspects.Internals.LocationInterceptionArgsImpl<int> locationArgs;
                        PostSharp.Aspects.Arguments arguments = PostSharp.Aspects.Arguments.Empty;
                        locationArgs = new PostSharp.Aspects.Internals.LocationInterceptionArgsImpl<int>(this, arguments);
                        binding = null;
                        locationArgs.TypedBinding = PostSharp.VisualStudio.Package.Services.Configuration.AdvancedOptions.DelayAfterSymbolFileChangedBinding.singleton;
                        locationArgs.LocationName = "DelayAfterSymbolFileChanged";
                        locationArgs.TypedValue = value;
                        // Storing the new delay depends entirely on OnSetValue; the field is
                        // untouched here.
                        PostSharp.ImplementationDetails.AspectInitializers.AdvancedOptionsAspects.DelayAfterSymbolFileChangedOptionAspect.OnSetValue(locationArgs);
                        PostSharp.Patterns.Threading.ThreadAwareAttribute.OnMethodSuccess(ref metadataToken);
                    } catch (System.Exception) {
                        PostSharp.Patterns.Threading.ThreadAwareAttribute.OnMethodException(ref metadataToken);
                        throw;
                    }
                }
            }
        }
        // Child visiting is delegated wholly to the aggregatable aspect, which decides the result.
        [DebuggerAspectGeneratedCode()]
        protected override bool VisitChildrenCore(PostSharp.Patterns.Model.ChildVisitor visitor, PostSharp.Patterns.Model.ChildVisitorOptions options, object state) {
            return aggregatableAspect.VisitChildrenCore(visitor, options, state);
        }
        // Forwards to the aggregatable aspect with the same visitor, options and state.
        [DebuggerAspectGeneratedCode()]
        protected override bool VisitChildren(PostSharp.Patterns.Model.ChildVisitor visitor, PostSharp.Patterns.Model.ChildVisitorOptions options, object state) {
            return aggregatableAspect.VisitChildren(visitor, options, state);
        }
        // This override forwards parent changes to the synchronized aspect;
        // OnAggregatableParentChanged below is the separate path to the aggregatable aspect.
        [DebuggerAspectGeneratedCode()]
        protected override void OnParentChanged() {
            ((PostSharp.Patterns.Threading.ThreadAwareAttribute)(this.synchronizedAspect)).OnParentChanged();
        }
        // Child attachment goes to the synchronized aspect viewed as an
        // AggregatableClientAttribute, not to aggregatableAspect.
        [DebuggerAspectGeneratedCode()]
        protected override void OnChildAttached(object child, PostSharp.Patterns.Model.ChildInfo childInfo) {
            ((PostSharp.Patterns.Model.AggregatableClientAttribute)(this.synchronizedAspect)).OnChildAttached(child, childInfo);
        }
        // Interface lookups are answered by the synchronized aspect.
        [DebuggerAspectGeneratedCode()]
        protected override object QueryInterface(System.Type type) {
            return ((PostSharp.Patterns.Threading.ThreadAwareAttribute)(this.synchronizedAspect)).QueryInterface(type);
        }
        // Second parent-change hook, reaching the aggregatable aspect rather than the synchronized
        // one.
        void OnAggregatableParentChanged() {
            aggregatableAspect.OnParentChanged();
        }
        // Plain field accessors with no locking of their own; in this code they are reached only
        // from the binding classes during an intercepted property call.
        bool GetDebuggerLogEnabled() {
            return this.debuggerLogEnabled;
        }
        void SetDebuggerLogEnabled(bool value) {
            this.debuggerLogEnabled = value;
        }
        int GetDelayAfterSymbolFileChanged() {
            return this.delayAfterSymbolFileChanged;
        }
        void SetDelayAfterSymbolFileChanged(int value) {
            this.delayAfterSymbolFileChanged = value;
        }
        // Base aspects are initialized first, then dbv is called with the Constructor reason for
        // this class.
        [DebuggerAspectGeneratedCode()]
        protected override void InitializeAspects() {
            {
                base.InitializeAspects();
                this.dbv(PostSharp.Aspects.Advices.AspectInitializationReason.Constructor);
            }
        }
        // Cloning calls dbv with the Clone reason before any OnCloned call, then lets the
        // aggregatable, async-initialized and synchronized aspects of the clone copy from the
        // source's matching aspect, in that order.
        [DebuggerAspectGeneratedCode()]
        protected override object MemberwiseClone() {
            AdvancedOptions clone = ((AdvancedOptions)(base.MemberwiseClone()));
            clone.dbv(PostSharp.Aspects.Advices.AspectInitializationReason.Clone);
            ((PostSharp.Aspects.InstanceLevelAspect)(clone.aggregatableAspect)).OnCloned(((PostSharp.Aspects.ICloneAwareAspect)(this.aggregatableAspect)));
            ((PostSharp.Aspects.InstanceLevelAspect)(clone.asyncInitializedObjectAspect)).OnCloned(((PostSharp.Aspects.ICloneAwareAspect)(this.asyncInitializedObjectAspect)));
            ((PostSharp.Aspects.InstanceLevelAspect)(clone.synchronizedAspect)).OnCloned(((PostSharp.Aspects.ICloneAwareAspect)(this.synchronizedAspect)));
            return clone;
        }
        // Base post-construction work runs first, then the aggregatable, async-initialized and
        // synchronized aspects are notified, in that order.
        [DebuggerAspectGeneratedCode()]
        protected override void OnInstanceConstructed() {
            {
                base.OnInstanceConstructed();
                aggregatableAspect.OnInstanceConstructed();
                asyncInitializedObjectAspect.OnInstanceConstructed();
                ((PostSharp.Patterns.Model.AggregatableClientAttribute)(this.synchronizedAspect)).OnInstanceConstructed();
            }
        }
        // A static constructor runs before the first instance is created or any static member is
        // used, so the shared aspect table and locations are ready before any accessor runs.
        [DebuggerAspectGeneratedCode()]
        static AdvancedOptions() {
            PostSharp.ImplementationDetails.AspectInitializers.AdvancedOptionsAspects.Initialize();
        }
        
        // Bridges the option aspect to the DebuggerLogEnabled field: a private constructor and a
        // static singleton ensure one shared instance, and the location is resolved once from the
        // property's get and set methods.
        [DebuggerAspectGeneratedCode()]
        sealed class DebuggerLogEnabledBinding : PostSharp.Aspects.Internals.LocationBinding<bool>
        {
            
            public static AdvancedOptions.DebuggerLogEnabledBinding singleton;
            
            static PostSharp.Reflection.LocationInfo locationInfo;
            
            DebuggerLogEnabledBinding() {
            }
            
            static DebuggerLogEnabledBinding() {
                // Accessors are looked up by their property method names with exact parameter
                // types: the getter takes none, the setter takes one bool.
                locationInfo = PostSharp.Reflection.ReflectionHelper.GetLocation(typeof(AdvancedOptions), typeof(AdvancedOptions).GetMethod("get_DebuggerLogEnabled", new System.Type[] { }), typeof(AdvancedOptions).GetMethod("set_DebuggerLogEnabled", new System.Type[] { typeof(bool) }));
                singleton = new AdvancedOptions.DebuggerLogEnabledBinding();
            }
            /// <summary>
            /// Fixed identifier reported for this location.
            /// </summary>
            public override PostSharp.Reflection.DeclarationIdentifier DeclarationIdentifier {
                get {
                    return new PostSharp.Reflection.DeclarationIdentifier(-3866675270356828160L);
                }
            }
            public override PostSharp.Reflection.LocationInfo LocationInfo {
                get {
                    return locationInfo;
                }
            }
            /// <summary>
            /// Index and aspectArgs are ignored; the instance is cast to AdvancedOptions, so an
            /// object of another type throws InvalidCastException.
            /// </summary>
            public override bool GetValue(ref object instance, PostSharp.Aspects.Arguments index, object aspectArgs) {
                bool v = ((AdvancedOptions)(instance)).GetDebuggerLogEnabled();
                return v;
            }
            /// <summary>
            /// Writes straight through to the private setter; no validation takes place here.
            /// </summary>
            public override void SetValue(ref object instance, PostSharp.Aspects.Arguments index, bool value, object aspectArgs) {
                ((AdvancedOptions)(instance)).SetDebuggerLogEnabled(value);
            }
        }
        
        // Counterpart binding for DelayAfterSymbolFileChanged, built the same way with int values.
        [DebuggerAspectGeneratedCode()]
        sealed class DelayAfterSymbolFileChangedBinding : PostSharp.Aspects.Internals.LocationBinding<int>
        {
            
            public static AdvancedOptions.DelayAfterSymbolFileChangedBinding singleton;
            
            static PostSharp.Reflection.LocationInfo locationInfo;
            
            DelayAfterSymbolFileChangedBinding() {
            }
            
            static DelayAfterSymbolFileChangedBinding() {
                // The setter is found by its single int parameter; the getter takes none.
                locationInfo = PostSharp.Reflection.ReflectionHelper.GetLocation(typeof(AdvancedOptions), typeof(AdvancedOptions).GetMethod("get_DelayAfterSymbolFileChanged", new System.Type[] { }), typeof(AdvancedOptions).GetMethod("set_DelayAfterSymbolFileChanged", new System.Type[] { typeof(int) }));
                singleton = new AdvancedOptions.DelayAfterSymbolFileChangedBinding();
            }
            public override PostSharp.Reflection.DeclarationIdentifier DeclarationIdentifier {
                get {
                    return new PostSharp.Reflection.DeclarationIdentifier(-3866675270356828159L);
                }
            }
            public override PostSharp.Reflection.LocationInfo LocationInfo {
                get {
                    return locationInfo;
                }
            }
            /// <summary>
            /// Casts the instance and reads through the private getter, ignoring index and
            /// aspectArgs.
            /// </summary>
            public override int GetValue(ref object instance, PostSharp.Aspects.Arguments index, object aspectArgs) {
                int v = ((AdvancedOptions)(instance)).GetDelayAfterSymbolFileChanged();
                return v;
            }
            /// <summary>
            /// Stores the value as given through the private setter, with no range check.
            /// </summary>
            public override void SetValue(ref object instance, PostSharp.Aspects.Arguments index, int value, object aspectArgs) {
                ((AdvancedOptions)(instance)).SetDelayAfterSymbolFileChanged(value);
            }
        }
    }
}
