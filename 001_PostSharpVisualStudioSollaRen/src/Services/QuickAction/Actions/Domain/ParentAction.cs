using PostSharp.VisualStudio.SollaRen.Services.Navigation.SymbolFinding.Conventions;
using PostSharp.VisualStudio.Core.Utilities;
using PostSharp.Patterns.Model;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Domain;

/// <summary>
/// Action that adds the Parent relationship marker to a member.
/// </summary>
internal class ParentAction : MemberRelationshipAction
{
}
