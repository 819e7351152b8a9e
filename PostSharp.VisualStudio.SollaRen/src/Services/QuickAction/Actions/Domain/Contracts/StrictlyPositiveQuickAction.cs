/*
 * Defines a contract quick action that only hands a fixed key to ContractQuickAction.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using PostSharp.Patterns.Contracts;

#pragma warning disable CA1852

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Domain.Contracts;

internal class StrictlyPositiveQuickAction : ContractQuickAction
{
    /// <summary>
    /// The key differs from StrictlyNegativeQuickAction's only in its comparison sign.
    /// </summary>
    public StrictlyPositiveQuickAction()
        : base("E>0")
    {
    }
}
