/*
 * Keeps three Learning Hub option values (a start-up flag, a string of areas of interest and a
 * product choice) on an Options subclass, and sends every property read and write through aspect
 * objects instead of touching the backing fields directly. Each accessor first enters the
 * synchronized aspect to get an access token. It then packs the call into interception args that
 * carry a per-property binding, and hands them to that property's option aspect in
 * LearningHubOptionsAspects. The binding classes at the end lead back to the private Core methods,
 * which are the only code here that reads or writes the fields. Lifecycle overrides forward
 * construction, cloning, parent and child events and interface queries to the aggregatable,
 * async-initialized and synchronized aspect instances.
 */
using System;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Internals;
using PostSharp.ImplementationDetails.AspectInitializers;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Reflection;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Options;

namespace PostSharp.VisualStudio.Package.Services.Configuration
{
    internal partial class LearningHubOptions : Options, ILearningHubOptions
    {
        /// <summary>
        /// Backing values for the three properties; only the Core methods below touch them, and
        /// only the binding classes call those methods.
        /// </summary>
        private bool openOnStartup;

        private string areasOfInterest;

        private LearningHubProduct product;

        /// <summary>
        /// The aspect instances are excluded from runtime serialization, so serializing the object
        /// stores only the option values. Accessors and overrides use these fields without null
        /// checks, so they must be populated before any property or lifecycle override is used.
        /// </summary>
        [NonSerialized]
        private AsyncInitializedObjectAspect asyncInitializedAspect;

        [NonSerialized]
        private SynchronizedAttribute synchronizedAspect;

        [NonSerialized]
        private AggregatableAttribute aggregatableAspect;

        /// <summary>
        /// Runs once, before the first instance is created or any static member is used, so
        /// LearningHubOptionsAspects is initialized before any accessor reads its aspect and
        /// location members.
        /// </summary>
        static LearningHubOptions()
        {
            LearningHubOptionsAspects.Initialize();
        }

        public bool OpenOnStartup
        {
            get
            {
                bool result;
                ConcurrentAccessToken accessToken;
                // The token obtained here must go to exactly one of OnMethodSuccess or
                // OnMethodException below, whichever way the body exits.
                synchronizedAspect.OnMethodEntry(
                    new DeclarationIdentifier(-3866675270356369407L), this, out accessToken);
                try
                {
                    // Arguments.Empty because a property has no index parameters; the args carry
                    // the binding, so the option aspect can reach the field through
                    // OpenOnStartupBinding.GetValue.
                    LocationInterceptionArgsImpl<bool> args = new LocationInterceptionArgsImpl<bool>(this, Arguments.Empty);
                    args.Location = LearningHubOptionsAspects.OpenOnStartupLocation;
                    args.TypedBinding = OpenOnStartupBinding.singleton;
                    args.LocationName = "OpenOnStartup";
                    // The option aspect decides what ends up in args.TypedValue, and the getter
                    // returns that value rather than reading the field itself.
                    LearningHubOptionsAspects.OpenOnStartupOptionAspect.OnGetValue(args);
                    result = args.TypedValue;
                    // Success is reported only after the value has been read, so a failure inside
                    // the aspect takes the catch path instead.
                    ThreadAwareAttribute.OnMethodSuccess(ref accessToken);
                }
                catch (Exception)
                {
                    // Reports failure with the same token, then the bare throw rethrows so the
                    // caller sees the original exception and stack trace.
                    ThreadAwareAttribute.OnMethodException(ref accessToken);
                    throw;
                }

                return result;
            }

            set
            {
                ConcurrentAccessToken accessToken;
                synchronizedAspect.OnMethodEntry(
                    new DeclarationIdentifier(-3866675270356369406L), this, out accessToken);
                try
                {
                    LocationInterceptionArgsImpl<bool> args = new LocationInterceptionArgsImpl<bool>(this, Arguments.Empty);
                    args.TypedBinding = OpenOnStartupBinding.singleton;
                    args.LocationName = "OpenOnStartup";
                    // The incoming value travels in args.TypedValue. If the option aspect
                    // proceeds, OpenOnStartupBinding.SetValue passes it on to
                    // SetOpenOnStartupCore, so setting true ends with openOnStartup holding true.
                    args.TypedValue = value;
                    LearningHubOptionsAspects.OpenOnStartupOptionAspect.OnSetValue(args);
                    ThreadAwareAttribute.OnMethodSuccess(ref accessToken);
                }
                catch (Exception)
                {
                    ThreadAwareAttribute.OnMethodException(ref accessToken);
                    throw;
                }
            }
        }

        /// <summary>
        /// Same token, args and aspect sequence as OpenOnStartup, typed as string; nothing here
        /// checks for null, so a null value reaches the aspect unchanged.
        /// </summary>
        public string AreasOfInterest
        {
            get
            {
                string result;
                ConcurrentAccessToken accessToken;
                synchronizedAspect.OnMethodEntry(
                    new DeclarationIdentifier(-3866675270356369405L), this, out accessToken);
                try
                {
                    LocationInterceptionArgsImpl<string> args = new LocationInterceptionArgsImpl<string>(this, Arguments.Empty);
                    args.Location = LearningHubOptionsAspects.AreasOfInterestLocation;
                    args.TypedBinding = AreasOfInterestBinding.singleton;
                    args.LocationName = "AreasOfInterest";
                    LearningHubOptionsAspects.AreasOfInterestOptionAspect.OnGetValue(args);
                    result = args.TypedValue;
                    ThreadAwareAttribute.OnMethodSuccess(ref accessToken);
                }
                catch (Exception)
                {
                    ThreadAwareAttribute.OnMethodException(ref accessToken);
                    throw;
                }

                return result;
            }

            set
            {
                ConcurrentAccessToken accessToken;
                synchronizedAspect.OnMethodEntry(
                    new DeclarationIdentifier(-3866675270356369404L), this, out accessToken);
                try
                {
                    LocationInterceptionArgsImpl<string> args = new LocationInterceptionArgsImpl<string>(this, Arguments.Empty);
                    args.TypedBinding = AreasOfInterestBinding.singleton;
                    args.LocationName = "AreasOfInterest";
                    args.TypedValue = value;
                    LearningHubOptionsAspects.AreasOfInterestOptionAspect.OnSetValue(args);
                    ThreadAwareAttribute.OnMethodSuccess(ref accessToken);
                }
                catch (Exception)
                {
                    ThreadAwareAttribute.OnMethodException(ref accessToken);
                    throw;
                }
            }
        }

        /// <summary>
        /// Same pattern for the LearningHubProduct value, with ProductBinding as the route to the
        /// field.
        /// </summary>
        public LearningHubProduct Product
        {
            get
            {
                LearningHubProduct result;
                ConcurrentAccessToken accessToken;
                synchronizedAspect.OnMethodEntry(
                    new DeclarationIdentifier(-3866675270356369403L), this, out accessToken);
                try
                {
                    LocationInterceptionArgsImpl<LearningHubProduct> args = new LocationInterceptionArgsImpl<LearningHubProduct>(this, Arguments.Empty);
                    args.Location = LearningHubOptionsAspects.ProductLocation;
                    args.TypedBinding = ProductBinding.singleton;
                    args.LocationName = "Product";
                    LearningHubOptionsAspects.ProductOptionAspect.OnGetValue(args);
                    result = args.TypedValue;
                    ThreadAwareAttribute.OnMethodSuccess(ref accessToken);
                }
                catch (Exception)
                {
                    ThreadAwareAttribute.OnMethodException(ref accessToken);
                    throw;
                }

                return result;
            }

            set
            {
                ConcurrentAccessToken accessToken;
                synchronizedAspect.OnMethodEntry(
                    new DeclarationIdentifier(-3866675270356369402L), this, out accessToken);
                try
                {
                    LocationInterceptionArgsImpl<LearningHubProduct> args = new LocationInterceptionArgsImpl<LearningHubProduct>(this, Arguments.Empty);
                    args.TypedBinding = ProductBinding.singleton;
                    args.LocationName = "Product";
                    args.TypedValue = value;
                    LearningHubOptionsAspects.ProductOptionAspect.OnSetValue(args);
                    ThreadAwareAttribute.OnMethodSuccess(ref accessToken);
                }
                catch (Exception)
                {
                    ThreadAwareAttribute.OnMethodException(ref accessToken);
                    throw;
                }
            }
        }

        /// <summary>
        /// Child traversal is delegated entirely to the aggregatable aspect, and the bool it
        /// returns goes straight back to the caller.
        /// </summary>
        protected override bool VisitChildrenCore(ChildVisitor visitor, ChildVisitorOptions options, object state) =>
            aggregatableAspect.VisitChildrenCore(visitor, options, state);

        protected override bool VisitChildren(ChildVisitor visitor, ChildVisitorOptions options, object state) =>
            aggregatableAspect.VisitChildren(visitor, options, state);

        /// <summary>
        /// Parent, child and interface notifications from the base class go to the synchronized
        /// aspect, not the aggregatable one.
        /// </summary>
        protected override void OnParentChanged() => synchronizedAspect.OnParentChanged();

        protected override void OnChildAttached(object child, ChildInfo childInfo) =>
            synchronizedAspect.OnChildAttached(child, childInfo);

        protected override object QueryInterface(Type type) => synchronizedAspect.QueryInterface(type);

        /// <summary>
        /// Private counterpart that forwards a parent change to the aggregatable aspect instead.
        /// </summary>
        private void OnAggregatableParentChanged() => aggregatableAspect.OnParentChanged();

        /// <summary>
        /// Raw field access with no locking or aspect calls of its own; reached only through the
        /// binding classes.
        /// </summary>
        private bool GetOpenOnStartupCore() => openOnStartup;

        private void SetOpenOnStartupCore(bool value)
        {
            openOnStartup = value;
        }

        private string GetAreasOfInterestCore() => areasOfInterest;

        private void SetAreasOfInterestCore(string value)
        {
            areasOfInterest = value;
        }

        private LearningHubProduct GetProductCore() => product;

        private void SetProductCore(LearningHubProduct value)
        {
            product = value;
        }

        /// <summary>
        /// Keeps the base-first order; MemberwiseClone makes the same dgg call with the Clone
        /// reason instead of Constructor.
        /// </summary>
        protected override void InitializeAspects()
        {
            base.InitializeAspects();
            dgg(AspectInitializationReason.Constructor);
        }

        protected override object MemberwiseClone()
        {
            // The clone comes from the base copy, and dgg runs on it with the Clone reason before
            // any OnCloned call. Each of the clone's aspects then receives the matching aspect of
            // this instance as its source.
            LearningHubOptions derivedInstance = (LearningHubOptions)base.MemberwiseClone();
            derivedInstance.dgg(AspectInitializationReason.Clone);
            derivedInstance.aggregatableAspect.OnCloned(aggregatableAspect);
            derivedInstance.asyncInitializedAspect.OnCloned(asyncInitializedAspect);
            derivedInstance.synchronizedAspect.OnCloned(synchronizedAspect);

            return derivedInstance;
        }

        /// <summary>
        /// Completes construction base first, then notifies the three aspects in the same order
        /// MemberwiseClone uses: aggregatable, async-initialized, synchronized.
        /// </summary>
        protected override void OnInstanceConstructed()
        {
            base.OnInstanceConstructed();
            aggregatableAspect.OnInstanceConstructed();
            asyncInitializedAspect.OnInstanceConstructed();
            synchronizedAspect.OnInstanceConstructed();
        }

        /// <summary>
        /// Connects the option aspect to the openOnStartup field. A single shared instance (the
        /// constructor is private) casts the instance to LearningHubOptions and calls the Core
        /// methods, ignoring index and aspectArgs.
        /// </summary>
        private sealed class OpenOnStartupBinding : LocationBinding<bool>
        {
            public static OpenOnStartupBinding singleton;

            private static LocationInfo locationInfo;

            private OpenOnStartupBinding()
            {
            }

            static OpenOnStartupBinding()
            {
                // Resolves the property from its accessor method names by reflection; renaming
                // OpenOnStartup or changing its type would make GetMethod return null here.
                locationInfo = ReflectionHelper.GetLocation(
                    typeof(LearningHubOptions),
                    typeof(LearningHubOptions).GetMethod("get_OpenOnStartup", Type.EmptyTypes),
                    typeof(LearningHubOptions).GetMethod("set_OpenOnStartup", new[] { typeof(bool) }));
                singleton = new OpenOnStartupBinding();
            }

            public override DeclarationIdentifier DeclarationIdentifier => new DeclarationIdentifier(-3866675270356369408L);

            public override LocationInfo LocationInfo => locationInfo;

            /// <summary>
            /// An instance that is not a LearningHubOptions fails this cast with
            /// InvalidCastException.
            /// </summary>
            public override bool GetValue(ref object instance, Arguments index, object aspectArgs) =>
                ((LearningHubOptions)instance).GetOpenOnStartupCore();

            public override void SetValue(ref object instance, Arguments index, bool value, object aspectArgs)
            {
                ((LearningHubOptions)instance).SetOpenOnStartupCore(value);
            }
        }

        /// <summary>
        /// Same shape as OpenOnStartupBinding, for the areasOfInterest string field.
        /// </summary>
        private sealed class AreasOfInterestBinding : LocationBinding<string>
        {
            public static AreasOfInterestBinding singleton;

            private static LocationInfo locationInfo;

            private AreasOfInterestBinding()
            {
            }

            static AreasOfInterestBinding()
            {
                // The setter lookup matches only a single string parameter, so the property type
                // and this typeof must stay in step.
                locationInfo = ReflectionHelper.GetLocation(
                    typeof(LearningHubOptions),
                    typeof(LearningHubOptions).GetMethod("get_AreasOfInterest", Type.EmptyTypes),
                    typeof(LearningHubOptions).GetMethod("set_AreasOfInterest", new[] { typeof(string) }));
                singleton = new AreasOfInterestBinding();
            }

            public override DeclarationIdentifier DeclarationIdentifier => new DeclarationIdentifier(-3866675270356369407L);

            public override LocationInfo LocationInfo => locationInfo;

            public override string GetValue(ref object instance, Arguments index, object aspectArgs) =>
                ((LearningHubOptions)instance).GetAreasOfInterestCore();

            public override void SetValue(ref object instance, Arguments index, string value, object aspectArgs)
            {
                ((LearningHubOptions)instance).SetAreasOfInterestCore(value);
            }
        }

        /// <summary>
        /// Same shape again for the product field.
        /// </summary>
        private sealed class ProductBinding : LocationBinding<LearningHubProduct>
        {
            public static ProductBinding singleton;

            private static LocationInfo locationInfo;

            private ProductBinding()
            {
            }

            static ProductBinding()
            {
                // The setter lookup uses typeof(LearningHubProduct), so it must match the property
                // type exactly.
                locationInfo = ReflectionHelper.GetLocation(
                    typeof(LearningHubOptions),
                    typeof(LearningHubOptions).GetMethod("get_Product", Type.EmptyTypes),
                    typeof(LearningHubOptions).GetMethod("set_Product", new[] { typeof(LearningHubProduct) }));
                singleton = new ProductBinding();
            }

            public override DeclarationIdentifier DeclarationIdentifier => new DeclarationIdentifier(-3866675270356369406L);

            public override LocationInfo LocationInfo => locationInfo;

            /// <summary>
            /// Reads product directly, with no synchronization of its own; any locking comes from
            /// the accessor that started the call.
            /// </summary>
            public override LearningHubProduct GetValue(ref object instance, Arguments index, object aspectArgs) =>
                ((LearningHubOptions)instance).GetProductCore();

            public override void SetValue(ref object instance, Arguments index, LearningHubProduct value, object aspectArgs)
            {
                ((LearningHubOptions)instance).SetProductCore(value);
            }
        }
    }
}
