/*
 * Base for quick-action rules about custom attributes. It hands the acceptable targets, attribute
 * kinds and required packages to the base rule. Whenever a custom-attribute quick action is added,
 * it also adds a filter on that attribute's full name.
 */
using PostSharp.Extensibility;
using PostSharp.Settings.Utilities;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Services.Dependencies;
using PostSharp.VisualStudio.Abstractions.Services.Language;
using PostSharp.VisualStudio.SollaRen.Services.QuickAction.Filters;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction
{
    public abstract class CustomAttributeQuickActionRule : QuickActionRule
    {
        protected CustomAttributeQuickActionRule( MulticastTargets acceptableTargets, MulticastAttributes acceptableAttributes = MulticastAttributes.All, params PackageSpec[] requiredPackages )
            : base( acceptableTargets, acceptableAttributes, requiredPackages )
        {
        }

        [NotEventHandler]
        protected override void OnActionAdded(IQuickAction action)
        {
            // Only custom-attribute actions add a filter here, and other action kinds add none.
            if (action is CustomAttributeQuickAction customAttributeAction)
            {
                // The attribute filter is negated before it is added.
                this.AddFilter(new SollaRen.Services.QuickAction.Filters.CustomAttributeFilter(customAttributeAction.AttributeFullName).Negate());
            }
        }
        
    }

}
