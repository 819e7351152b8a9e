// The members that the aspect weaver adds for the woven LearningHubControl.g.cs and AreasOfInterestControl.cs:
// the public constructor, the initialization of the instance aspects, and the aspect instances and methods
// that the woven code reads.
using System.Reflection;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Package.View.LearningHub
{
    public partial class LearningHubControl
    {
        /// <summary>
        /// Passes the default ConstructorDepth to the constructor that takes one, so creating the
        /// control with no arguments goes through that constructor.
        /// </summary>
        public LearningHubControl() : this( default( ConstructorDepth ) ) { }

        /// <summary>
        /// Gives this control its own thread-affinity and aggregation aspect instances: each field
        /// serves as the prototype, or a new attribute when still null, and the result of
        /// CreateInstance replaces it, so after one call both fields hold instances bound to this
        /// control and a later call would make new instances from those.
        /// </summary>
        private void bap( AspectInitializationReason reason )
        {
            // One AdviceArgs wrapping this control is shared by both CreateInstance calls.
            var args = new AdviceArgs( this );
            this._threadAffineAspect = (ThreadAffineAttribute) ( this._threadAffineAspect ?? new() ).CreateInstance( args );
            this._aggregatableAspect = (AggregatableAttribute) ( this._aggregatableAspect ?? new() ).CreateInstance( args );
        }
    }
}

namespace PostSharp.ImplementationDetails.AspectInitializers
{
    using System;
    using PostSharp.Reflection;
    using PostSharp.Settings.ErrorHandling;
    using PostSharp.VisualStudio.Abstractions.DependencyInjection;
    using PostSharp.VisualStudio.Abstractions.Threading;
    using PostSharp.VisualStudio.Package.Services.Configuration;
    using PostSharp.VisualStudio.Package.View.LearningHub;

    /// <summary>The aspects of LearningHubControl and the methods they advise.</summary>
    internal static class LearningHubControlBindings
    {
        /// <summary>
        /// Every field here stays null until Initialize runs, despite the null-forgiving
        /// initializers, so code that reads them must run after it.
        /// </summary>
        public static object OwnImport = null!;
        public static AggregatableAttribute ModelAggregation = null!;
        public static ThreadAffineAttribute ThreadAffinity = null!;
        /// <summary>
        /// Three distinct DispatchToVsThreadAttribute objects, built alike by Initialize.
        /// </summary>
        public static DispatchToVsThreadAttribute DispatchToVsThreadOne = null!;
        public static DispatchToVsThreadAttribute DispatchToVsThreadTwo = null!;
        public static DispatchToVsThreadAttribute DispatchToVsThreadThree = null!;
        /// <summary>
        /// Ten distinct handlers, all created as ExceptionHandlerAttribute by Initialize and typed
        /// here as OnExceptionAspect.
        /// </summary>
        public static OnExceptionAspect FirstExceptionHandler = null!;
        public static OnExceptionAspect SecondExceptionHandler = null!;
        public static OnExceptionAspect ThirdExceptionHandler = null!;
        public static OnExceptionAspect FourthExceptionHandler = null!;
        public static OnExceptionAspect FifthExceptionHandler = null!;
        public static OnExceptionAspect SixthExceptionHandler = null!;
        public static OnExceptionAspect SeventhExceptionHandler = null!;
        public static OnExceptionAspect EighthExceptionHandler = null!;
        public static OnExceptionAspect NinthExceptionHandler = null!;
        public static OnExceptionAspect PerfMonitorIgnoringHandler = null!;
        /// <summary>
        /// Handles of ten non-public instance methods of LearningHubControl, found by name in
        /// Initialize.
        /// </summary>
        public static MethodBase RefreshTimerTickMethod = null!;
        public static MethodBase ContentAvailableMethod = null!;
        public static MethodBase OptionsChangedMethod = null!;
        public static MethodBase ViewModelChangedMethod = null!;
        public static MethodBase ContentHyperlinkClickMethod = null!;
        public static MethodBase DocumentationLinkClickedMethod = null!;
        public static MethodBase ExamplesLinkClickedMethod = null!;
        public static MethodBase ScreencastsLinkClickedMethod = null!;
        public static MethodBase CustomizeLinkClickedMethod = null!;
        public static MethodBase RetryDownloadClickedMethod = null!;

        /// <summary>
        /// Fills every field of this class in one pass; it must run before any code reads them.
        /// </summary>
        public static void Initialize()
        {
            var type = typeof(LearningHubControl);
            // Searches only non-public instance methods; a name that is not found stores null, and
            // a name with overloads makes GetMethod throw AmbiguousMatchException.
            MethodBase Method( string name ) => type.GetMethod( name, BindingFlags.Instance | BindingFlags.NonPublic )!;

            // RuntimeInitialize binds the import to the non-public OptionsRef property before the
            // assignment below, so OwnImport only receives an already-bound import.
            var import = new OwnImportAttribute( typeof(ILearningHubOptions) );
            import.RuntimeInitialize( new LocationInfo( type.GetProperty( "OptionsRef", BindingFlags.Instance | BindingFlags.NonPublic )! ) );
            OwnImport = import;
            // Plain attribute instances; unlike OwnImport, none of them is runtime-initialized
            // here.
            ModelAggregation = new AggregatableAttribute();
            ThreadAffinity = new ThreadAffineAttribute();
            DispatchToVsThreadOne = new DispatchToVsThreadAttribute();
            DispatchToVsThreadTwo = new DispatchToVsThreadAttribute();
            DispatchToVsThreadThree = new DispatchToVsThreadAttribute();
            FirstExceptionHandler = new ExceptionHandlerAttribute();
            SecondExceptionHandler = new ExceptionHandlerAttribute();
            ThirdExceptionHandler = new ExceptionHandlerAttribute();
            FourthExceptionHandler = new ExceptionHandlerAttribute();
            FifthExceptionHandler = new ExceptionHandlerAttribute();
            SixthExceptionHandler = new ExceptionHandlerAttribute();
            SeventhExceptionHandler = new ExceptionHandlerAttribute();
            EighthExceptionHandler = new ExceptionHandlerAttribute();
            NinthExceptionHandler = new ExceptionHandlerAttribute();
            PerfMonitorIgnoringHandler = new ExceptionHandlerAttribute();
            // These strings must match the handler names of LearningHubControl; renaming a handler
            // without changing its string here leaves the field null.
            RefreshTimerTickMethod = Method( "OnRefreshTimerOnTick" );
            ContentAvailableMethod = Method( "OnContentAvailableAsync" );
            OptionsChangedMethod = Method( "OnOptionsChanged" );
            ViewModelChangedMethod = Method( "OnViewModelPropertyChanged" );
            ContentHyperlinkClickMethod = Method( "OnContentHyperlinkClick" );
            DocumentationLinkClickedMethod = Method( "OnDocumentationHyperlinkClicked" );
            ExamplesLinkClickedMethod = Method( "OnExamplesHyperlinkClicked" );
            ScreencastsLinkClickedMethod = Method( "OnScreencastsHyperlinkClicked" );
            CustomizeLinkClickedMethod = Method( "OnCustomizeHyperlinkClicked" );
            RetryDownloadClickedMethod = Method( "OnRetryDownloadingContentClicked" );
        }
    }

    /// <summary>The exception handlers of AreasOfInterestControl and the methods they handle.</summary>
    internal static class AreasOfInterestControlAspects
    {
        /// <summary>
        /// Static readonly fields, so the type initializer fills them on first use of this class,
        /// with no Initialize call as LearningHubControlBindings needs.
        /// </summary>
        public static readonly MethodBase OnDataContextChangedMethod = Method( "OnDataContextChanged" );
        public static readonly MethodBase OnMetalamaClickedMethod = Method( "OnMetalamaClicked" );
        public static readonly MethodBase OnPostSharpClickedMethod = Method( "OnPostSharpClicked" );
        /// <summary>
        /// Three distinct ExceptionHandlerAttribute objects, created alongside the three method
        /// handles.
        /// </summary>
        public static readonly OnExceptionAspect ExceptionHandlerAspect01 = new ExceptionHandlerAttribute();
        public static readonly OnExceptionAspect ExceptionHandlerAspect02 = new ExceptionHandlerAttribute();
        public static readonly OnExceptionAspect ExceptionHandlerAspect03 = new ExceptionHandlerAttribute();

        /// <summary>
        /// Like the lookup in LearningHubControlBindings, but run during type initialization: a
        /// missing name stores null, and an AmbiguousMatchException surfaces as
        /// TypeInitializationException on first access to the class.
        /// </summary>
        private static MethodBase Method( string name ) => typeof(AreasOfInterestControl).GetMethod( name, BindingFlags.Instance | BindingFlags.NonPublic )!;
    }
}
