/*
 * Defines a shared quick-action rule, exported as IQuickActionRule through both System.Composition
 * and OwnExport, that passes three fixed codes to its base and offers RequiredQuickAction only
 * where ReferenceTypeLocationFilter accepts the location.
 */
using PostSharp.Patterns.Contracts;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System.Collections.Immutable;
using PostSharp.VisualStudio.SollaRen.Services.QuickAction.Filters;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;

#pragma warning disable SA1402, SA1649

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Domain.Contracts;

[System.Composition.Export( typeof(IQuickActionRule) )]
[System.Composition.Shared]
[OwnExport( typeof(IQuickActionRule) )]
public class RequiredContractQuickActionDiagnosticActionRule : ContractQuickActionDiagnosticActionRule
{
    /// <summary>
    /// A null check only makes sense on a reference type.
    /// </summary>
    public RequiredContractQuickActionDiagnosticActionRule()
        : base(["T!", "S!", "M!"])
    {
        // Enforces the constructor's note by limiting the rule to reference-type locations.
        this.AddFilter( new ReferenceTypeLocationFilter() );
        // The rule's only action.
        this.AddAction( new RequiredQuickAction() );
    }
}
