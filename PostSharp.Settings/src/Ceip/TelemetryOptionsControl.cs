/*
 * Shows two check boxes for usage and error reporting and writes each change straight into the
 * process-wide user settings. Reload refreshes the stored values and puts them into the boxes, and
 * every Checked or Unchecked event calls Store, which writes both choices at once. The _reloading
 * flag keeps the box updates made by Reload from being written back.
 */
using System.Windows.Controls;
using PostSharp.Settings.Abstractions;

namespace PostSharp.Settings.Ceip
{
    /// <summary>
    /// The privacy options: whether usage and exceptions are reported. A change is stored at once.
    /// </summary>
    public class TelemetryOptionsControl : UserControl
    {
        private readonly CheckBox _usage = new() { Content = "Send anonymous usage data" };
        private readonly CheckBox _exceptions = new() { Content = "Report errors automatically" };
        private bool _reloading;

        public TelemetryOptionsControl()
        {
            var panel = new StackPanel();
            panel.Children.Add( this._usage );
            panel.Children.Add( this._exceptions );
            this.Content = panel;

            this._usage.Checked += ( _, _ ) => this.Store();
            this._usage.Unchecked += ( _, _ ) => this.Store();
            this._exceptions.Checked += ( _, _ ) => this.Store();
            this._exceptions.Unchecked += ( _, _ ) => this.Store();
        }

        /// <summary>Shows the stored choices.</summary>
        public void Reload()
        {
            var settings = SettingsServices.Instance.UserSettings;
            settings.Refresh();

            // Setting IsChecked raises Checked or Unchecked, which would call Store halfway
            // through, with the other box still showing its old value; the flag makes Store skip
            // those calls.
            this._reloading = true;
            // Only Report shows as checked; Default, Hide and Prompt all show as unchecked.
            this._usage.IsChecked = settings.UsageReportingAction == AbstractReportingAction.Report;
            this._exceptions.IsChecked = settings.ExceptionReportingAction == AbstractReportingAction.Report;
            this._reloading = false;
        }

        private void Store()
        {
            if ( this._reloading )
            {
                return;
            }

            var settings = SettingsServices.Instance.UserSettings;
            // Both settings are written even when only one box changed, so a stored Prompt or
            // Default on the other becomes Hide; a null IsChecked also counts as unchecked.
            settings.UsageReportingAction = this._usage.IsChecked == true ? AbstractReportingAction.Report : AbstractReportingAction.Hide;
            settings.ExceptionReportingAction = this._exceptions.IsChecked == true ? AbstractReportingAction.Report : AbstractReportingAction.Hide;
        }
    }
}
