/*
 * Registers a property page under the C# and VB project type keys in the current user's registry,
 * but only when the shell reports the first package as installed, then loads a second package if
 * it is installed but not yet loaded. The static entry point builds an instance holding the
 * application registry root and the shell, which all instance methods share. Key paths come from
 * the root's name with its hive prefix stripped, so they are opened relative to HKEY_CURRENT_USER.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.Patterns.Model;


namespace PostSharp.VisualStudio.Package.View.PropertyPages
{
    // A work-around for the issue that VS annoys the user asking for reopen projects due to addition of these hard-coded guids to them. This code will modify them only if FxCop is installed
    [ThreadAffine]
    public sealed class FxCopPropertyPageHack
    {
        /// <summary>
        /// Only its Name is used, as the prefix of every key path built by GetKeyName.
        /// </summary>
        private readonly RegistryKey _applicationRegistryRoot;
        private readonly IVsShell _shell;

        private FxCopPropertyPageHack(RegistryKey applicationRegistryRoot, IVsShell shell)
        {
            _applicationRegistryRoot = applicationRegistryRoot;
            _shell = shell;
        }

        /// <summary>
        /// Each call makes a fresh instance, so no state carries over between calls.
        /// </summary>
        public static void InstallFxcopPropertyPage(RegistryKey applicationRegistryKey, IVsShell shell)
        {
            new FxCopPropertyPageHack(applicationRegistryKey, shell).InstallFxcopPropertyPage();
        }

        private void InstallFxcopPropertyPage()
        {
            
            var codeAnalysisPackageId = new Guid("72391CE3-743A-4a55-8927-4217541F6517");
            // A failing HRESULT throws here, before any registry write; a zero result skips all
            // writes and the package load.
            Marshal.ThrowExceptionForHR(_shell.IsPackageInstalled(ref codeAnalysisPackageId, out int codePackageInstalled));

            if (codePackageInstalled == 0)
            {
                TraceUtility.TraceInformation("Code Analysis is not installed. Don't add property panes.");
                return;
            }

            TraceUtility.TraceInformation("Adding property panes for Code Analysis.");

            var projectTypesGuid = new[]
            {
                new Guid("FAE04EC0-301F-11d3-BF4B-00C04F79EFBC"), // csharp
                new Guid("F184B08F-C81C-45f6-A57F-5ABD9991F28F"), // vb.net
            };

            // Page order 3 is stored as a DWORD, and the name becomes the key's default value.
            InstallPropertyPage(projectTypesGuid,
                                new Guid("984AE51A-4B21-44E7-822C-DD5E046893EF"),
                                3,
                                "Code Analysis");

            var ruleSetEditorPackageId = new Guid("B20604B0-72BC-4953-BB92-95BF26D30CFA"); // "Package that provides the UI for CA Rule Set Editor";
            Marshal.ThrowExceptionForHR(_shell.IsPackageInstalled(ref ruleSetEditorPackageId, out int packageInstalled));
            if (packageInstalled != 0)
            {
                IVsPackage? package;
                // The returned HRESULT is not checked; a null package is treated as not loaded.
                _shell.IsPackageLoaded(ref ruleSetEditorPackageId, out package);
                if (package == null)
                {
                    // Force the package to load, if it is not already loaded
                    if (_shell.LoadPackage(ref ruleSetEditorPackageId, out _) == VSConstants.S_OK)
                    {
                        TraceUtility.TraceInformation("Successfully loaded package 'Code Analysis Rule Set Editor'.");
                    }
                    else
                    {
                        TraceUtility.TraceInformation("Failed to load package 'Code Analysis Rule Set Editor'.");
                    }
                }
            }
        }

       
        private void InstallPropertyPage(Guid[] projectTypesGuid, Guid propertyPageGuid, int pageOrder, string name)
        {
            foreach (Guid projectType in projectTypesGuid)
            {
                // Doubled braces emit literal braces around each Guid, giving
                // Projects\{type}\ConfigPropertyPages\{page} under the root.
                using (RegistryKey key = OpenWritableRegistryKey(GetKeyName(
                                                                    $@"Projects\{{{projectType}}}\ConfigPropertyPages\{{{propertyPageGuid}}}")))
                {
                    TraceUtility.TraceInformation("Writing registry key '{0}'", key.ToString());
                    key.SetValue("PageOrder", pageOrder, RegistryValueKind.DWord);
                    // Both values overwrite what is already there, so repeated runs leave the same
                    // state.
                    key.SetValue(null, name, RegistryValueKind.String);
                }
            }
        }

        private static RegistryKey OpenWritableRegistryKey(string keyName)
        {
            // Opens an existing key for writing, or creates it, parents included, when it is
            // absent.
            return Registry.CurrentUser.OpenSubKey(keyName, true) ?? Registry.CurrentUser.CreateSubKey(keyName);
        }

        private string GetKeyName(string subKey)
        {
            // The concatenation always contains a backslash, so index is never -1; for example,
            // root A\B gives A\B\sub, which strips to B\sub.
            string hivePath = _applicationRegistryRoot.Name + "\\" + subKey;

            //strip off the hive.
            int index = hivePath.IndexOf('\\');
            return hivePath.Substring(index + 1);
        }
    }
}
