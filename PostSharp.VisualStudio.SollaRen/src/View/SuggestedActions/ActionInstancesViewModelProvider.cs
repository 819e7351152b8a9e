/*
 * Exposes the base class's quick-action lookup as the concrete exported
 * IActionInstancesViewModelProvider, adding no behavior of its own.
 */
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;

namespace PostSharp.VisualStudio.SollaRen.View.SuggestedActions
{
    [Immutable]
    [OwnExport( typeof(IActionInstancesViewModelProvider) )]
    internal sealed class ActionInstancesViewModelProvider : ActionInstancesViewModelProviderBase
    {
    }
}
