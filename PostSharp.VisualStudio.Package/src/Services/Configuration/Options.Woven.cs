// The members that the aspect weaver adds to Options for its threading, aggregation, import, async-initialization and
// option aspects; the woven halves of AdvancedOptions and LearningHubOptions override them.
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using PostSharp.Aspects;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Reflection;
using PostSharp.Settings;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;

namespace PostSharp.VisualStudio.Package.Services.Configuration
{
    internal abstract partial class Options
    {
        /// <summary>
        /// Caches, per runtime type and property name, the location and option aspect built for
        /// that property, so reflection and aspect set-up run once per pair. Under a race GetOrAdd
        /// may run the factory twice, but only one result is kept and shared by every instance of
        /// the type.
        /// </summary>
        private static readonly ConcurrentDictionary<(Type Type, string Name), (LocationInfo Location, OptionsPropertyAttribute Aspect)> _optionAspects = new();

        /// <summary>
        /// Runs once, before the first Options instance is built, so the non-public instance
        /// property OptionsService is registered for automatic initialization before any
        /// constructor starts the initialization that reads it.
        /// </summary>
        static Options()
        {
            // The import of the options service is assigned by the initialization, before InitializeAsync reads it.
            ImportAttribute.RegisterAutoInitializedLocation( new LocationInfo( typeof(Options).GetProperty( nameof(OptionsService), BindingFlags.Instance | BindingFlags.NonPublic )! ) );
        }

        /// <summary>
        /// The aspect instances are set up first, so the construction hook and the initialization
        /// find them in place. These calls are virtual, so overrides in derived classes run before
        /// those classes' constructor bodies, with only their field initializers applied.
        /// </summary>
        protected Options()
        {
            this.InitializeAspects();
            this.OnInstanceConstructed();

            // The async-initialization aspect of every options class begins the initialization once the instance is
            // constructed; the woven classes have begun it already.
            this.BeginInitialize( ApplicationClosingCancellation.Token );
        }

        /// <summary>
        /// The interception of an option property by <see cref="OptionsPropertyAttribute"/>, which the weaver multicasts to the
        /// properties of the options classes: the value is read from, or written to, <see cref="Values"/> by the aspect.
        /// </summary>
        private LocationInterceptionArgs InterceptOption( string name, object? value, bool set )
        {
            // Keyed by the runtime type rather than by Options, so a property declared on a
            // derived class, public or not, is found. The name must be a property of that type,
            // which CallerMemberName supplies when the call comes from an accessor.
            var (location, aspect) = _optionAspects.GetOrAdd(
                (this.GetType(), name),
                key =>
                {
                    var location = new LocationInfo( key.Type.GetProperty( key.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic )! );

                    // The aspect is built through the shared factory, which runs its compile-time
                    // set-up with the location before any read or write goes through it.
                    return (location, PostSharp.ImplementationDetails.AspectInitializers.AdvancedOptionsAspects.OptionAspect( location ));
                } );
            // On a read the value starts as null and the aspect fills it in; on a write it carries
            // the new value for the aspect to store.
            var args = new LocationInterceptionArgs( this, location ) { Value = value };

            if ( set )
            {
                aspect.OnSetValue( args );
            }
            else
            {
                aspect.OnGetValue( args );
            }

            // The args are returned so the getter can take the value the aspect left in them; the
            // setter ignores them.
            return args;
        }

        /// <summary>
        /// When the getter of a property P calls GetOption&lt;T&gt;(), the name becomes "P". If the
        /// aspect leaves the value null and T is a non-nullable value type, the cast throws.
        /// </summary>
        protected T GetOption<T>( [CallerMemberName] string name = null! ) => (T) this.InterceptOption( name, null, false ).Value!;

        /// <summary>
        /// The value is boxed into the args, and nothing is returned because the aspect does the
        /// storing.
        /// </summary>
        protected void SetOption<T>( T value, [CallerMemberName] string name = null! ) => this.InterceptOption( name, value, true );

        /// <summary>
        /// Empty here, since the derived classes set up their own aspect instances; it runs first
        /// in the constructor.
        /// </summary>
        protected override void InitializeAspects() { }

        protected virtual void OnInstanceConstructed() { }

        /// <summary>
        /// Hides object.MemberwiseClone with a virtual method so derived classes can take part in
        /// copying; by default it makes the usual shallow copy.
        /// </summary>
        protected new virtual object MemberwiseClone() => base.MemberwiseClone();

        protected virtual void OnParentChanged() { }

        protected virtual void OnChildAttached( object child, ChildInfo childInfo ) { }

        /// <summary>
        /// Returns this object when it implements the requested type, and null otherwise.
        /// </summary>
        protected virtual object QueryInterface( Type type ) => type.IsInstanceOfType( this ) ? this : null!;

        protected virtual bool VisitChildren( ChildVisitor visitor, ChildVisitorOptions options, object state ) => this.VisitChildrenCore( visitor, options, state );

        /// <summary>
        /// Visits no children and returns true; VisitChildren goes through it, so a derived class
        /// can override either one.
        /// </summary>
        protected virtual bool VisitChildrenCore( ChildVisitor visitor, ChildVisitorOptions options, object state ) => true;

        /// <summary>Takes access to the object at the given level until the token is completed.</summary>
        private void AcquireAccess( ObjectAccessLevel level, ref ConcurrentAccessToken token ) => token = ConcurrentAccessToken.Null;
    }

    [OwnExport( typeof(PostSharp.VisualStudio.Abstractions.Options.IAdvancedOptions) )]
    partial class AdvancedOptions
    {
        /// <summary>
        /// Sets up the per-instance async-initialization, synchronized and aggregatable aspects of
        /// this object.
        /// </summary>
        private void dbv( PostSharp.Aspects.Advices.AspectInitializationReason reason )
        {
            var args = new PostSharp.Aspects.AdviceArgs( this );
            // An aspect already held in the field serves as the prototype, otherwise a new one is
            // made; CreateInstance gives the instance bound to this object through args, and that
            // instance replaces the field.
            this.asyncInitializedObjectAspect = (PostSharp.VisualStudio.Abstractions.DependencyInjection.AsyncInitializedObjectAspect) ( this.asyncInitializedObjectAspect ?? new() ).CreateInstance( args );
            this.synchronizedAspect = (SynchronizedAttribute) ( this.synchronizedAspect ?? new() ).CreateInstance( args );
            this.aggregatableAspect = (AggregatableAttribute) ( this.aggregatableAspect ?? new() ).CreateInstance( args );
        }
    }

    [OwnExport( typeof(ILearningHubOptions) )]
    partial class LearningHubOptions
    {
        /// <summary>
        /// The same set-up as dbv in AdvancedOptions, except that the async-initialization aspect
        /// is held in asyncInitializedAspect.
        /// </summary>
        private void dgg( PostSharp.Aspects.Advices.AspectInitializationReason reason )
        {
            var args = new PostSharp.Aspects.AdviceArgs( this );
            this.asyncInitializedAspect = (PostSharp.VisualStudio.Abstractions.DependencyInjection.AsyncInitializedObjectAspect) ( this.asyncInitializedAspect ?? new() ).CreateInstance( args );
            this.synchronizedAspect = (SynchronizedAttribute) ( this.synchronizedAspect ?? new() ).CreateInstance( args );
            this.aggregatableAspect = (AggregatableAttribute) ( this.aggregatableAspect ?? new() ).CreateInstance( args );
        }
    }
}

namespace PostSharp.ImplementationDetails.AspectInitializers
{
    using PostSharp.Reflection;
    using PostSharp.VisualStudio.Package.Services.Configuration;

    /// <summary>The option aspects of the properties of AdvancedOptions, with their locations.</summary>
    internal static class AdvancedOptionsAspects
    {
        /// <summary>
        /// These stay null until Initialize runs.
        /// </summary>
        public static LocationInfo DebuggerLogEnabledLocation = null!;
        public static LocationInfo DelayAfterSymbolFileChangedLocation = null!;
        public static Options.OptionsPropertyAttribute DebuggerLogEnabledOptionAspect = null!;
        public static Options.OptionsPropertyAttribute DelayAfterSymbolFileChangedOptionAspect = null!;

        /// <summary>
        /// Locations are made before aspects because each aspect is set up with its location.
        /// GetProperty without binding flags finds only public properties, so these properties must
        /// be public.
        /// </summary>
        public static void Initialize()
        {
            DebuggerLogEnabledLocation = new LocationInfo( typeof(AdvancedOptions).GetProperty( nameof(AdvancedOptions.DebuggerLogEnabled) )! );
            DelayAfterSymbolFileChangedLocation = new LocationInfo( typeof(AdvancedOptions).GetProperty( nameof(AdvancedOptions.DelayAfterSymbolFileChanged) )! );
            DebuggerLogEnabledOptionAspect = OptionAspect( DebuggerLogEnabledLocation );
            DelayAfterSymbolFileChangedOptionAspect = OptionAspect( DelayAfterSymbolFileChangedLocation );
        }

        /// <summary>
        /// Each call gives a new, separate aspect, set up with the location and an empty
        /// AspectInfo. InterceptOption and both Initialize methods go through it, so every option
        /// aspect is set up the same way.
        /// </summary>
        internal static Options.OptionsPropertyAttribute OptionAspect( LocationInfo location )
        {
            var aspect = new Options.OptionsPropertyAttribute();
            aspect.CompileTimeInitialize( location, new PostSharp.Aspects.AspectInfo() );
            return aspect;
        }
    }

    /// <summary>The option aspects of the properties of LearningHubOptions, with their locations.</summary>
    internal static class LearningHubOptionsAspects
    {
        /// <summary>
        /// These stay null until Initialize runs.
        /// </summary>
        public static LocationInfo OpenOnStartupLocation = null!;
        public static LocationInfo AreasOfInterestLocation = null!;
        public static LocationInfo ProductLocation = null!;
        public static Options.OptionsPropertyAttribute OpenOnStartupOptionAspect = null!;
        public static Options.OptionsPropertyAttribute AreasOfInterestOptionAspect = null!;
        public static Options.OptionsPropertyAttribute ProductOptionAspect = null!;

        /// <summary>
        /// Uses the factory of AdvancedOptionsAspects, so these aspects are set up exactly like
        /// those of AdvancedOptions.
        /// </summary>
        public static void Initialize()
        {
            OpenOnStartupLocation = new LocationInfo( typeof(LearningHubOptions).GetProperty( nameof(LearningHubOptions.OpenOnStartup) )! );
            AreasOfInterestLocation = new LocationInfo( typeof(LearningHubOptions).GetProperty( nameof(LearningHubOptions.AreasOfInterest) )! );
            ProductLocation = new LocationInfo( typeof(LearningHubOptions).GetProperty( nameof(LearningHubOptions.Product) )! );
            OpenOnStartupOptionAspect = AdvancedOptionsAspects.OptionAspect( OpenOnStartupLocation );
            AreasOfInterestOptionAspect = AdvancedOptionsAspects.OptionAspect( AreasOfInterestLocation );
            ProductOptionAspect = AdvancedOptionsAspects.OptionAspect( ProductLocation );
        }
    }
}
