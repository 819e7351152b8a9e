using PostSharp.Aspects.Internals;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Domain.Contracts;

/// <summary>
/// Base for contract actions; immutable, so subclasses hold no mutable state.
/// </summary>
[HasOnInstanceConstructed]
[Immutable]
internal abstract class ContractQuickAction
    : CustomAttributeQuickAction
{
    /// <summary>
    /// The action adds the contract attribute named after its class: <c>RequiredQuickAction</c> adds <c>[Required]</c>.
    /// </summary>
    /// <param name="condition">The condition that the contract checks, as the caption shows it; E stands for the value.</param>
    protected ContractQuickAction( string? condition = null )
        : base( condition == null ? "Add a contract" : $"Require {condition}" )
    {
        const string contractsNamespace = "PostSharp.Patterns.Contracts";
        var shortName = this.GetType().Name.Replace( "QuickAction", "" );

        this.AttributeNamespace = contractsNamespace;
        this.AttributeShortName = shortName;
        this.AttributeFullName = $"{contractsNamespace}.{shortName}Attribute";
    }
}
