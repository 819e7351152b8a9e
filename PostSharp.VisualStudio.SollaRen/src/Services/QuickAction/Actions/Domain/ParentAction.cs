/*
 * Defines the Parent relationship action by giving its name and caption to the shared base.
 */
using PostSharp.Patterns.Model;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Domain;

internal class ParentAction : MemberRelationshipAction
{
    public ParentAction() : base( "Parent", "Mark as the parent of the object" ) { }
}
