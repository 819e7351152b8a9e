/*
 * Presents a fixed list of quick-action instances as one selection, with the caller's caption and
 * a prompt to choose an aspect; the list is captured at construction and handed back unchanged on
 * every request.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Extensibility;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions;

[Immutable]
internal sealed class AddAspectAction : SelectActionAction
{
    [Child( ItemsRelationship = RelationshipKind.Composition )]
    private ImmutableArray<IQuickActionInstance> _actions;

    /// <param name="actions">The instances the user chooses from.</param>
    public AddAspectAction( IEnumerable<IQuickActionInstance> actions, string caption )
        : base( new DiagnosticActionRule(), caption, new SelectActionOptions( "Select the aspect to add:" ) )
    {
        // ToImmutableArray copies the sequence, so later changes to the caller's collection do not
        // alter the offered choices.
        this._actions = actions.ToImmutableArray();
    }

    protected override ValueTask<IEnumerable<IQuickActionInstance>> GetActionsAsync(
        QuickActionContext context,
        CancellationToken cancellationToken )
    {
        // Completes synchronously without touching the context or token, so repeated calls yield
        // the same stored array.
        return new ValueTask<IEnumerable<IQuickActionInstance>>( this._actions );
    }

    [Immutable]
    private class DiagnosticActionRule : QuickActionRule
    {
        public DiagnosticActionRule() : base( MulticastTargets.All )
        {
        }
    }
}
