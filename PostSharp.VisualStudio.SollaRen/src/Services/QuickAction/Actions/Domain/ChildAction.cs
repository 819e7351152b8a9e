using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.SollaRen.Services.Language;
using System.Collections.Immutable;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Domain
{
    [Immutable] // Because anything associated with IClientMethod and IClientType should be immutable.
    internal class ChildAction : MemberRelationshipAction
    {
        public ChildAction() : base( "Child", "Mark as a child of the object" ) { }
    }
}
