/*
 * Holds the candidate chosen in a select-action dialog, updated from the dialog's selection event
 * under reader-writer synchronization.
 */
using System;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.SollaRen.View.Options.CodeActions;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction
{
    [ReaderWriterSynchronized]
    internal class SelectActionActionInstanceState : QuickActionInstanceState
    {
        [Reference]
        public QuickActionInstance SelectedQuickActionInstance { get; set; } = null!;

        public void OnSelectedActionChanged( object sender, EventArgs e )
        {
            // Only a SelectActionProcess may raise this event; another sender makes the cast
            // throw.
            SelectActionProcess process = (SelectActionProcess)sender;

            this.SelectedQuickActionInstance = process.SelectedAction;
        }
    }
}
