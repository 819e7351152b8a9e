using PostSharp.Patterns.Contracts;
using PostSharp.VisualStudio.SollaRen.Diagnostics;
using PostSharp.VisualStudio.SollaRen.Diagnostics.Analyzers;
using PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Infrastructure;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System.Collections.Immutable;

#pragma warning disable SA1402, SA1649

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Domain.Contracts;

/// <summary>
/// Rule tying the Required contract quick action to diagnostics; the base receives the identifiers
/// it reacts to, passed as given.
/// </summary>
public class RequiredContractQuickActionDiagnosticActionRule : ContractQuickActionDiagnosticActionRule
{
    public RequiredContractQuickActionDiagnosticActionRule()
        : base(["T!", "S!", "M!"])
    {
    }
}
