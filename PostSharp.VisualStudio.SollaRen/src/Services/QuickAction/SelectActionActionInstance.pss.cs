/*
 * Holds the candidate instances of a select-action group and opens a dialog over them.
 * GetUserInterface wires the dialog's selection event to the instance state, which records the
 * chosen candidate. GetTasksAsync then delegates to that candidate, so the dialog must report a
 * selection first.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.SollaRen.View.Options.CodeActions;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction
{
    [Immutable]
    internal class SelectActionActionInstance : QuickActionInstance, IQuickActionInstanceGroup
    {
        [Reference]
        private readonly ImmutableList<QuickActionInstance> _quickActionInstances;

        [Reference]
        private readonly SelectActionOptions _options;

        public SelectActionActionInstance( QuickAction parent, QuickActionContext context, ImmutableList<QuickActionInstance> quickActionInstances, SelectActionOptions options )
            : base( parent, context )
        {
            this._quickActionInstances = quickActionInstances;
            this._options = options;
        }

        protected override QuickActionInstanceState CreateState() => new SelectActionActionInstanceState();

        public override bool HasDialog => true;

        public override IWizardProcess GetUserInterface()
        {
            SelectActionProcess process = new SelectActionProcess( this._quickActionInstances, this._options );
            // Each call creates a fresh process and subscribes the state to it; State is cast to
            // the type that CreateState returns.
            process.SelectedActionChanged += ((SelectActionActionInstanceState) this.State).OnSelectedActionChanged;

            return process;
        }

        /// <summary>
        /// Before any selection the recorded candidate is still null, so this call would fail.
        /// </summary>
        public override Task<IEnumerable<IProgressTask>> GetTasksAsync( bool acceptCache, CancellationToken cancellationToken ) =>
            ((SelectActionActionInstanceState) this.State).SelectedQuickActionInstance.GetTasksAsync( acceptCache, cancellationToken );

        /// <summary>
        /// Exposes the same candidates the dialog offers.
        /// </summary>
        public IEnumerable<IQuickActionInstance> Children => this._quickActionInstances;
    }
}
