/*
 * Runs a wizard step in which the user picks one quick action from a list that is sorted once at
 * construction, then branches the wizard into that action's own page. GetPartsAsync supplies the
 * single selection page, built from this process and the options. BranchToQuickActionAsync records
 * the choice, raises SelectedActionChanged and branches. GetTasksAsync relies on a selection
 * having been made first.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;
using PostSharp.VisualStudio.SollaRen.Services.QuickAction;
using PostSharp.Settings.Wizard.Progress;

namespace PostSharp.VisualStudio.SollaRen.View.Options.CodeActions;

[ThreadAffine]
public class SelectActionProcess : IWizardProcess, IProgressTaskProvider
{
    [Reference]
    private readonly SelectActionOptions _options;
    private ImmutableList<IQuickActionInstance> quickActions;

    public Task<IWizardPart[]> GetPartsAsync(IWizardController controller)
    {
        return Task.FromResult(new List<IWizardPart>
        {
            new SelectActionPage(controller, this, _options)
        }.ToArray());
    }

    [Child(ItemsRelationship = RelationshipKind.Composition)]
    public ImmutableList<IQuickActionInstance> QuickActions
    {
        get => this.quickActions;
        private set
        {
            this.quickActions = value;
        }
    }

    public async Task BranchToQuickActionAsync(IWizardController controller, IQuickActionInstance selectedAction)
    {
        // The cast gives null for an instance that is not a QuickActionInstance. The event still
        // fires in that case, but no branch happens.
        this.SelectedAction = selectedAction as QuickActionInstance;
        this.SelectedActionChanged?.Invoke(this, EventArgs.Empty);

        if (this.SelectedAction != null)
        {
            List<IWizardPart> parts = new();

            var userInterface = SelectedAction.GetUserInterface();

            // An action with no user interface still branches, with an empty part array.
            if (userInterface != null)
            {
                parts.Add(await userInterface.ToWizardPartAsync(controller));
            }

            await controller.BranchAsync(parts.ToArray());
        }

    }

    [field: Reference]
    public QuickActionInstance? SelectedAction { get; private set; }

    public Task<IEnumerable<IProgressTask>> GetTasksAsync(bool acceptCache, CancellationToken cancellationToken)
    {
        return this.SelectedAction!.GetTasksAsync(acceptCache, cancellationToken);
    }

    public event EventHandler? SelectedActionChanged;

    internal SelectActionProcess([Required] IEnumerable<IQuickActionInstance> actions, [Required] SelectActionOptions options)
    {
        this._options = options;
        // Sorting here fixes the listing order that the page reads from QuickActions.
        this.QuickActions = actions.OrderBy(instance => instance, QuickActionInstanceComparer.Instance).ToImmutableList();
    }
}
