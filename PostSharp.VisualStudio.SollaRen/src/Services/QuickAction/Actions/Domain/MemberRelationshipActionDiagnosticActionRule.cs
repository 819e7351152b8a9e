/*
 * Defines a shared, composition-exported rule that supplies only the diagnostic identity COM002,
 * its message format and Error severity. Everything else is inherited from
 * MemberRelationshipActionDiagnosticBaseActionRule.
 */
using System.Collections.Immutable;
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Domain;

/// <summary>
/// It is registered as IQuickActionRule through both the System.Composition export and OwnExport,
/// as one shared instance.
/// </summary>
[Immutable]
[System.Composition.Export( typeof(IQuickActionRule) )]
[System.Composition.Shared]
[OwnExport( typeof(IQuickActionRule) )]
internal sealed class MemberRelationshipActionDiagnosticActionRule : MemberRelationshipActionDiagnosticBaseActionRule
{
    /// <inheritdoc/>
    public override string Id => "COM002";

    /// <inheritdoc/>
    public override string MessageFormat => "Property/field {0}.{1} must be annotated with a custom attribute [Child], [Reference] or [Parent].";

    /// <inheritdoc/>
    public override SeverityType Severity => SeverityType.Error;
}
