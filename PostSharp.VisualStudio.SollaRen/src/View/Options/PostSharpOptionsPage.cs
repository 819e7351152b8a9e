/*
 * Provides a Visual Studio options page whose WPF control edits three debugger settings held by an
 * IDebuggerOptions reached through an AsyncRef. Reads of the DebuggerOptions property go through
 * PostSharpOptionsPageAspects.DebuggerOptionsImport, which receives the nested binding singleton
 * and fills the value. Writes to that property store straight into the backing field. Each public
 * boolean property falls back to a fixed default when the options are unavailable, and otherwise
 * saves changes through the object returned by GetEditable. Parent, child, clone and construction
 * hooks are forwarded to the thread-affine and aggregatable aspect instances kept in two
 * non-serialized fields, and the static constructor runs PostSharpOptionsPageAspects.Initialize
 * first.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Controls;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Internals;
using PostSharp.Extensibility;
using PostSharp.ImplementationDetails.VisualStudioAspects;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Reflection;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Options;
using PostSharp.VisualStudio.Abstractions.View;

namespace PostSharp.VisualStudio.SollaRen.View.Options
{

    [Guid( "C325F70A-AF29-4DC0-ADF2-908178F53B32" )]
    [ComVisible(true)]
    [HasInheritedAttribute( new long[] { -5849825730090729118L } )]
    [ThreadAffine( AttributeId = 5270639911232372829L, AttributePriority = 536870912 )]
    [HasOnInstanceConstructed]
    public partial class PostSharpOptionsPage : WpfBasedOptionsPage
    {
        public const string Name = "PostSharp";
        // Backing store for DebuggerOptions, read only through GetDebuggerOptionsValue and written
        // only through SetDebuggerOptionsValue.
        private AsyncRef<IDebuggerOptions> debuggerOptions;
        [NonSerialized]
        private ThreadAffineAttribute threadAffineAspect;
        [NonSerialized]
        private AggregatableAttribute aggregatableAspect;

        private AsyncRef<IDebuggerOptions> DebuggerOptions
        {
            get
            {
                AsyncRef<IDebuggerOptions> value = default;
                // value starts as default and is replaced by whatever OnGetAsyncValue writes to
                // its out parameter; the binding singleton is what lets that call reach the
                // backing field.
                PostSharpOptionsPageAspects.DebuggerOptionsImport.OnGetAsyncValue<IDebuggerOptions>( this, DebuggerOptionsBinding.singleton, out value );
                return value;
            }
            // The setter skips the import and writes the field directly.
            set => this.SetDebuggerOptionsValue( value );
        }

        [HasInheritedAttribute( new long[] { -5849825730090729394L } )]
        protected override async Task<UserControl> CreateWpfControlAsync() => await this.CreateOptionsControl();

        // Task.FromResult gives an already completed task, so the await in CreateWpfControlAsync
        // continues without yielding.
        private Task<UserControl> CreateOptionsControl()
        {
            return Task.FromResult<UserControl>( new PostSharpOptionsControl() );
        }

        [HasInheritedAttribute( new long[] { -5849825730090729393L } )]
        protected override async Task OnApplyAsync()
        {
            // Fetches the page's control typed as PostSharpOptionsControl and lets it apply its
            // own edits.
            var optionsControl = await this.GetWpfControlAsync<PostSharpOptionsControl>();

            optionsControl.OnApply();
        }

        [HasInheritedAttribute( new long[] { 5270639911232372782L, -5849825730090729392L } )]
        protected override async Task OnLoadedAsync()
        {
            // Same lookup as OnApplyAsync, forwarding the load event to the control.
            var optionsControl = await this.GetWpfControlAsync<PostSharpOptionsControl>();

            optionsControl.OnLoaded();
        }

        public bool AreOptionsAvailable
        {
            get
            {
                return this.DebuggerOptions.IsAvailable;
            }
        }

        // Same test as AreOptionsAvailable; the three setters use it to skip writing when no
        // options object is available.
        private bool CheckOptionsAvailability()
        {
            if ( !this.DebuggerOptions.IsAvailable )
            {
                return false;
            }

            return true;
        }

        public bool EnableStepOverAspects
        {
            get
            {
                // Unavailable options read as false here, while the other two settings default to
                // true.
                if ( this.DebuggerOptions.IsAvailable )
                {
                    return this.DebuggerOptions.Value.StepOverAspects;
                }

                return false;
            }
            set
            {
                // An assignment made while options are unavailable is dropped and not cached, so
                // the getter keeps returning the default.
                if ( !this.CheckOptionsAvailability() )
                {
                    return;
                }
                var options = this.DebuggerOptions.Value;
                // The change is applied to the object from GetEditable, cast back to
                // IDebuggerOptions, and persisted by Save; Value itself is not assigned here.
                var editableOptions = (IDebuggerOptions) options.GetEditable();
                editableOptions.StepOverAspects = value;
                editableOptions.Save();
            }
        }

        public bool EnableFilterCallStack
        {
            get
            {
                if ( this.DebuggerOptions.IsAvailable )
                {
                    return this.DebuggerOptions.Value.FilterCallStack;
                }

                // Defaults to true when the options are unavailable.
                return true;
            }
            set
            {
                if ( !this.CheckOptionsAvailability() )
                {
                    return;
                }
                var options = this.DebuggerOptions.Value;
                var editableOptions = (IDebuggerOptions) options.GetEditable();
                editableOptions.FilterCallStack = value;
                editableOptions.Save();
            }
        }

        public bool AllowInterop
        {
            get
            {
                if ( this.DebuggerOptions.IsAvailable )
                {
                    return this.DebuggerOptions.Value.AllowDebuggedProcessInterop;
                }

                // Same edit-and-save pattern for AllowDebuggedProcessInterop, also defaulting to
                // true.
                return true;
            }
            set
            {
                if ( !this.CheckOptionsAvailability() )
                {
                    return;
                }
                var options = this.DebuggerOptions.Value;
                var editableOptions = (IDebuggerOptions) options.GetEditable();
                editableOptions.AllowDebuggedProcessInterop = value;
                editableOptions.Save();
            }
        }

        [DebuggerAspectGeneratedCode]
        protected override bool VisitChildrenCore( ChildVisitor visitor, ChildVisitorOptions options, object state )
        {
            // Child traversal is handled entirely by the aggregatable aspect.
            return this.aggregatableAspect.VisitChildrenCore( visitor, options, state );
        }

        // Parent changes reach the thread-affine aspect through its ThreadAwareAttribute view;
        // NotifyAggregatableParentChanged passes the same event to the aggregatable aspect
        // separately.
        [DebuggerAspectGeneratedCode]
        protected override void OnParentChanged()
        {
            ( (ThreadAwareAttribute) this.threadAffineAspect ).OnParentChanged();
        }

        [DebuggerAspectGeneratedCode]
        protected override bool VisitChildren( ChildVisitor visitor, ChildVisitorOptions options, object state )
        {
            return this.aggregatableAspect.VisitChildren( visitor, options, state );
        }

        [DebuggerAspectGeneratedCode]
        protected override void OnChildAttached( object child, ChildInfo childInfo )
        {
            this.threadAffineAspect.OnChildAttached( child, childInfo );
        }

        [DebuggerAspectGeneratedCode]
        protected override object QueryInterface( Type type )
        {
            // Interface queries are answered by the thread-affine aspect.
            return ( (ThreadAwareAttribute) this.threadAffineAspect ).QueryInterface( type );
        }

        private void NotifyAggregatableParentChanged()
        {
            this.aggregatableAspect.OnParentChanged();
        }

        private AsyncRef<IDebuggerOptions> GetDebuggerOptionsValue()
        {
            return this.debuggerOptions;
        }

        private void SetDebuggerOptionsValue( AsyncRef<IDebuggerOptions> value )
        {
            this.debuggerOptions = value;
        }

        [DebuggerAspectGeneratedCode]
        protected override void InitializeAspects()
        {
            base.InitializeAspects();
            // Base initialization runs first, then the aspect instances are set up with the
            // ConstructorInvocation reason.
            this.InitializeAspectInstances( AspectInitializationReason.ConstructorInvocation );
        }

        [DebuggerAspectGeneratedCode]
        protected override object MemberwiseClone()
        {
            // The clone first gets its own aspect instances with the Clone reason, and only then
            // does each new aspect's OnCloned receive the source page's aspect. Reversing these
            // steps would call OnCloned on aspects that are not yet set up for the clone.
            PostSharpOptionsPage clone = (PostSharpOptionsPage) base.MemberwiseClone();
            clone.InitializeAspectInstances( AspectInitializationReason.Clone );
            clone.aggregatableAspect.OnCloned( this.aggregatableAspect );
            clone.threadAffineAspect.OnCloned( this.threadAffineAspect );

            return clone;
        }

        [DebuggerAspectGeneratedCode]
        protected override void OnInstanceConstructed()
        {
            // Order is base first, then the aggregatable aspect, then the thread-affine aspect.
            base.OnInstanceConstructed();
            this.aggregatableAspect.OnInstanceConstructed();
            this.threadAffineAspect.OnInstanceConstructed();
        }

        [DebuggerAspectGeneratedCode]
        static PostSharpOptionsPage()
        {
            // Runs once per type, before any instance of the page is created or a static member is
            // used.
            PostSharpOptionsPageAspects.Initialize();
        }

        // Exposes DebuggerOptions as a location to the import aspect. GetValue and SetValue go
        // through the field accessors rather than the property, because the property getter itself
        // calls OnGetAsyncValue and would recurse.
        [DebuggerAspectGeneratedCode]
        private sealed class DebuggerOptionsBinding : LocationBinding<AsyncRef<IDebuggerOptions>>
        {
            public static DebuggerOptionsBinding singleton;
            private static LocationInfo locationInfo;

            private DebuggerOptionsBinding()
            {
            }

            static DebuggerOptionsBinding()
            {
                // Looks up the non-public instance accessors by reflection: a parameterless getter
                // and a setter taking one AsyncRef<IDebuggerOptions>.
                locationInfo = ReflectionHelper.GetLocation(
                    typeof(PostSharpOptionsPage),
                    typeof(PostSharpOptionsPage).GetMethod( "get_DebuggerOptions", BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[0], null ),
                    typeof(PostSharpOptionsPage).GetMethod( "set_DebuggerOptions", BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(AsyncRef<IDebuggerOptions>) }, null ) );
                // singleton is assigned after locationInfo, so LocationInfo is already set
                // whenever a caller can reach the instance.
                singleton = new DebuggerOptionsBinding();
            }

            public override DeclarationIdentifier DeclarationIdentifier => new DeclarationIdentifier( -5849825730087223296L );

            public override LocationInfo LocationInfo => locationInfo;

            /// <summary>
            /// The instance arrives as an object by ref and is cast to the page; index and
            /// aspectArgs are not used.
            /// </summary>
            public override AsyncRef<IDebuggerOptions> GetValue( ref object instance, PostSharp.Aspects.Arguments index, object aspectArgs )
            {
                return ( (PostSharpOptionsPage) instance ).GetDebuggerOptionsValue();
            }

            public override void SetValue( ref object instance, PostSharp.Aspects.Arguments index, AsyncRef<IDebuggerOptions> value, object aspectArgs )
            {
                ( (PostSharpOptionsPage) instance ).SetDebuggerOptionsValue( value );
            }
        }
    }
}
