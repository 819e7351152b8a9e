/*
 * Base for constraint rules that fixes the attribute filter and package, leaving each subclass to
 * pass only its acceptable targets through the protected constructor.
 */
using PostSharp.Patterns.Threading;
using PostSharp.Extensibility;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Architecture
{
    [Immutable]
    public abstract class ArchitectureConstraintActionRule : CustomAttributeQuickActionRule
    {
        protected ArchitectureConstraintActionRule( MulticastTargets acceptableTargets )
            : base( acceptableTargets, MulticastAttributes.All, PostSharpPackages.PostSharp30Package )
        {
        }
    }
}
