// Glue that the aspect weaver generates for the woven classes of this assembly: the aspect instances
// bound to each class, which each new object copies for itself.
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.ImplementationDetails.AspectBindings
{
    internal static class DependencySpecAspects
    {
        public static AggregatableAttribute AggregatableAspect = null!;
        public static ImmutableAttribute ImmutableAspect = null!;

        public static void Initialize()
        {
            AggregatableAspect = new AggregatableAttribute();
            ImmutableAspect = new ImmutableAttribute();
        }
    }

    internal static class AddCustomAttributeSpecAspects
    {
        public static AggregatableAttribute AggregatableAspect = null!;
        public static ImmutableAttribute ImmutableAspect = null!;

        public static void Initialize()
        {
            AggregatableAspect = new AggregatableAttribute();
            ImmutableAspect = new ImmutableAttribute();
        }
    }
}
