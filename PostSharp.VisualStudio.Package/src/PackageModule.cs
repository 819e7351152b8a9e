/*
 * Installs process-wide hooks once, from a static constructor: backstage initialization, the
 * user-viewable exception warning, exception-packaging application info, and the wizard-window
 * factory and dialog display used by the settings UI.
 */
namespace PostSharp.VisualStudio.Package;

using System;
using Microsoft.VisualStudio.Threading;
using PostSharp.Settings.Abstractions;
using PostSharp.Settings.ErrorHandling;
using PostSharp.Sdk.User;
using System.Runtime.CompilerServices;
using PostSharp.VisualStudio.Package.Utils;

internal static class PackageModule
{    
    static PackageModule()
    {        
        PostSharp.VisualStudio.Backstage.VsxBackstageInitializer.Initialize("PackageModule");
        ExceptionHandler.ShowUserViewableException += UserViewableExceptionWarning.OnShowUserViewableException;
        PostSharp.Sdk.User.ExceptionPackager.SetApplicationInfo("PostSharp.VisualStudio.Setting.UI", PostSharp.VisualStudio.Backstage.VsxBackstageApplicationInfo.Instance.AssemblyVersion, null);
        PostSharp.Settings.Wizard.WizardWindowFactory.CreateWizardWindowDelegate = (resources, processes) =>{ return new PostSharp.VisualStudio.Abstractions.View.VsWizardWindow(resources, processes); };
        // Wizard windows of the Visual Studio type open through ShowModal, and any other window
        // falls back to its own ShowDialog.
        PostSharp.Settings.SettingsUIHooks.ShowDialogDelegate = (window) =>
        {
            if ( window is PostSharp.VisualStudio.Abstractions.View.VsWizardWindow vsWizard )
            {
                vsWizard.ShowModal();
            }
            else
            {
                window.ShowDialog();
            } 
        };
        
        // Any request for the WPF dispatcher through this hook throws InvalidOperationException.
        PostSharp.Settings.SettingsUIHooks.GetWpfDispatcherDelegate = () => throw new InvalidOperationException( "The WPF dispatcher is not yet available." );


    }

    /// <summary>
    /// Has no body. Calling it forces the static constructor to run once before it returns, which
    /// installs the hooks above.
    /// </summary>
    public static void EnsureInitialized() { }
}
