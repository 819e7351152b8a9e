/*
 * Registers a quick-action rule that holds a single action built from a display label and the full
 * type name of the EditableObjectAttribute, and passes the Model50Package to its base rule. It is
 * exported through composition as a shared IQuickActionRule. When invoked, the action creates an
 * aggregatable client instance from the current context.
 */
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Utilities.ValueTaskConversion;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Domain;

[Immutable]
[System.Composition.Export( typeof(IQuickActionRule) )]
[System.Composition.Shared]
[OwnExport( typeof(IQuickActionRule) )]
internal sealed class EditableObjectActionDiagnosticActionRule : AggregatableAttributeQuickActionDiagnosticActionRule
{
    public EditableObjectActionDiagnosticActionRule() : base( PostSharpPackages.Model50Package )
    {
        // The rule's only action is added once, in the constructor.
        this.AddAction( new EditableObjectAction() );
    }

    [Immutable]
    private sealed class EditableObjectAction : CustomAttributeQuickAction
    {
        public EditableObjectAction() : base( "Make editable (begin, end and cancel edits)", "PostSharp.Patterns.Recording.EditableObjectAttribute" ) { }

        public override ValueTask<IQuickActionInstance> CreateInstanceAsync( QuickActionContext context, CancellationToken cancellationToken )
        {
            // The instance is built synchronously and then converted to the ValueTask that the
            // override must return.
            return new AggregatableClientActionInstance( this, context ).ToValueTask<IQuickActionInstance>();
        }
    }
}
