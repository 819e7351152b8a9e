using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using PostSharp.Settings.Wizard;

namespace PostSharp.Settings
{
    /// <summary>
    /// How the host shows the settings dialogs and gives its UI dispatcher.
    /// </summary>
    public static class SettingsUIHooks
    {
        public static Action<Window>? ShowDialogDelegate { get; set; }

        public static Func<Dispatcher>? GetWpfDispatcherDelegate { get; set; }
    }
}

namespace PostSharp.Settings.Wizard
{
    /// <summary>
    /// How the host creates the window of a wizard.
    /// </summary>
    public static class WizardWindowFactory
    {
        public static Func<BrandingResources, IEnumerable<IWizardProcess>, Window>? CreateWizardWindowDelegate { get; set; }
    }
}
