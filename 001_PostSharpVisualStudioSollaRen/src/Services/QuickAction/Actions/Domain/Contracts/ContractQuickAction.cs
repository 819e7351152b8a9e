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
    : CustomAttributeQuickAction;
