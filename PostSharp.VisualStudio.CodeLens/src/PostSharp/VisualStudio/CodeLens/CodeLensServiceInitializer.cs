/*
 * Runs backstage initialization with the CodeLens application info, support services enabled and
 * toast detection disabled; being a static constructor, it runs once, on first access to
 * ServiceProvider.
 */
using System;
using Metalama.Backstage.Extensibility;
using Metalama.Backstage.Telemetry;

namespace PostSharp.VisualStudio.CodeLens;

internal static class CodeLensServiceInitializer
{
    static CodeLensServiceInitializer()
    {
        var options = new BackstageInitializationOptions( new CodeLensApplicationInfo() )
        {
            AddSupportServices = true, DetectToastNotifications = false
        };

        BackstageServiceFactory.Initialize( options, "CodeLensServiceInitializer" );
        ServiceProvider = Common.CodeLensServices.Instance;
    }

    public static IServiceProvider ServiceProvider { get; }
}
