/*
 * Queries the Visual Studio setup configuration COM API for the instance hosting the current
 * process and returns its display name and product semantic version. Either value stays null when
 * the process is not such an instance, when the instance exposes no catalog, or when the catalog
 * lacks the version entry.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Setup.Configuration;

namespace PostSharp.VisualStudio.Backstage
{
    public static class RunningVisualStudioVersionDetection
    {
        // VS2017+
        public static RunningVisualStudioVersionInfo GetVersionInfoFromActiveProcess()
        {
            string displayName = null;
            string version = null;

            // A COMException at any step keeps whatever was already read; for example, a display
            // name read before a failing catalog call is still returned.
            try
            {
                var setupConfig = (ISetupConfiguration) (new SetupConfiguration());
                var instance = setupConfig.GetInstanceForCurrentProcess();
                displayName = instance.GetDisplayName();
                if (instance is ISetupInstanceCatalog instanceCatalog)
                {
                    var catalogInfo = instanceCatalog.GetCatalogInfo();
                    // Checking the names first avoids asking the catalog for a key it does not
                    // hold.
                    if (catalogInfo.GetNames().Contains("productSemanticVersion"))
                    {
                        var productSemanticVersion = catalogInfo.GetValue("productSemanticVersion");
                        version = productSemanticVersion?.ToString();
                    }
                }
            }
            catch (COMException)
            {
                // PostSharp not running in VisualStudio process, swallow.
            }

            return new RunningVisualStudioVersionInfo(displayName, version);
        }
    }
}
