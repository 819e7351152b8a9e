/*
 * Hosts a wizard control in a WPF window: the constructor starts the wizard's processes and closes
 * the window when the control raises Finished, and closing copies the control's result into
 * DialogResult for dialog use.
 */
using PostSharp.Patterns.Threading;
using System;
using System.Collections.Generic;
using PostSharp.Settings;
using PostSharp.Settings.Wizard;
using System.Windows;
using System.Windows.Controls;

namespace PostSharp.VisualStudio.Abstractions.View
{
    /// <summary>
    /// Window used to display a PostSharp Wizard
    /// </summary>
    [ThreadAffine]
    public partial class VsWizardWindow
    {
        /// <summary>
        /// Runs the processes in the window's wizard; the window closes when the wizard finishes.
        /// </summary>
        public VsWizardWindow(BrandingResources resources, IEnumerable<IWizardProcess> processes)
        {
            this.InitializeComponent();
            // Subscribing before starting ensures a Finished raised during StartAsync still closes
            // the window.
            this.control.Finished += (_, _) => this.Close();
            // The task is discarded, so the constructor returns while the wizard keeps running.
            _ = this.control.StartAsync(resources, processes);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            return base.MeasureOverride(availableSize);
        }
        public bool ShowAsDialog { get; init; }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (ShowAsDialog)
            {
                // WPF permits DialogResult only on windows shown with ShowDialog, hence the
                // ShowAsDialog guard.
                DialogResult = control.DialogResult;
            }
            base.OnClosing(e);
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // Each activation puts keyboard focus on the first focusable element.
            this.MoveFocus(new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.First));
        }
    }
}
