/*
 * At module load, runs the backstage initializer, passing this class's name as its identifier.
 */
using PostSharp.Aspects;
using PostSharp.VisualStudio.Backstage;

namespace PostSharp.VisualStudio.VS16_0
{
    static class Vs16Module
    {
        [ModuleInitializer( 0 )]
        internal static void Initialize()
        {
            VsxBackstageInitializer.Initialize( nameof(Vs16Module) );
        }
    }
}
