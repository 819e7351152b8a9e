// Glue that the aspect weaver generates for the woven PostSharpOptionsPage: the import of its debugger options and
// the aspect instances bound to the page, which each new page copies for itself.
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Options;

namespace PostSharp.VisualStudio.SollaRen.View.Options
{
    partial class PostSharpOptionsPage
    {
        private void InitializeAspectInstances( AspectInitializationReason reason )
        {
            var args = new AdviceArgs( this );
            this.threadAffineAspect = (ThreadAffineAttribute) PostSharp.ImplementationDetails.VisualStudioAspects.PostSharpOptionsPageAspects.ThreadAffineAspect.CreateInstance( args );
            this.aggregatableAspect = (AggregatableAttribute) PostSharp.ImplementationDetails.VisualStudioAspects.PostSharpOptionsPageAspects.AggregatableAspect.CreateInstance( args );
        }
    }
}

namespace PostSharp.ImplementationDetails.VisualStudioAspects
{
    internal static class PostSharpOptionsPageAspects
    {
        public static OwnImportAttribute DebuggerOptionsImport = null!;
        public static ThreadAffineAttribute ThreadAffineAspect = null!;
        public static AggregatableAttribute AggregatableAspect = null!;

        public static void Initialize()
        {
            DebuggerOptionsImport = new OwnImportAttribute( typeof(IDebuggerOptions) );
            ThreadAffineAspect = new ThreadAffineAttribute();
            AggregatableAspect = new AggregatableAttribute();
        }
    }
}
