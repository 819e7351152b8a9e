/*
 * Declares a contract quick action with no members of its own.
 */
using PostSharp.Patterns.Contracts;

#pragma warning disable CA1852

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Domain.Contracts;

internal class StrictlyGreaterThanQuickAction : ContractQuickAction
{
}
