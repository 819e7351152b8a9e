/*
 * Declares the Reference relationship action, passing only a name and caption to
 * MemberRelationshipAction.
 */
using PostSharp.Aspects.Internals;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Domain;

[HasOnInstanceConstructed]
[Immutable]
internal class ReferenceAction()
    : MemberRelationshipAction( "Reference", "Mark as a reference to an independent object" );
