using Metalama.Backstage.Diagnostics;
using Metalama.Backstage.Extensibility;
using Metalama.Backstage.Tools;
using Metalama.Framework.DesignTime.Rpc;
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Platform.NetFramework;
using PostSharp.Serialization;
using PostSharp.Settings;
using PostSharp.Settings.Abstractions;
using PostSharp.Settings.Metalama;
using PostSharp.Settings.SollaRen;
using PostSharp.Settings.Profiling;
using System;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace PostSharp.VisualStudio.Backstage;

// This is the VsxBackstageInitializer class which is responsible for initializing PostSharp services in a VSX backstage.
public static class VsxBackstageInitializer
{
    // A flag variable which checks if the services are initialized or not.
    private static bool _initialized;

    // Syncing object used to ensure thread safety while initializing services.
    private static readonly object _sync = new ();

    // Initializes PostSharp services in a VSX backstage.
    public static void Initialize(string caller)
    {
        // Check if PostSharp is running. If so, do not initialize services.
        if (PostSharpEnvironment.IsPostSharpRunning) return;

        // This is to trigger initialization of the backstage model.
        _ = typeof(IRpcApi).Assembly;


        // The check and InitializeImpl run under one lock, so concurrent callers cannot both pass
        // the check and initialize twice.
        lock (_sync)
        {
            if (_initialized)
            {
                // Already initialized
                return;
            }

            InitializeImpl(caller);

            // Set only after InitializeImpl completes, so a call that throws leaves the flag false
            // and a later call runs InitializeImpl again.
            _initialized = true;
        }
    }

    // Perform actual initialization
    private static void InitializeImpl(string caller)
    {
        // Initialize the unhandled exception handler.
        UnhandledExceptionHandler.Initialize();

        // Gets the VSX backstage application information.
        VsxBackstageApplicationInfo applicationInfo = VsxBackstageApplicationInfo.Instance;

        // Check if the package version metadata property is missing.
        if (applicationInfo.PackageVersion == null)
        {
            throw new InvalidOperationException("The PackageVersion metadata property is missing.");
        }

        // Initialize the backstage service factory.
        if (!BackstageServiceFactory.Initialize(new BackstageInitializationOptions(applicationInfo)
        {
            AddLicensing = true,
            AddSupportServices = true,
            AddUserInterface = true,
            AddToolsExtractor = builder => builder.AddTools(),
        }, caller))
        {
            // A false result means the factory was already initialized earlier in this process,
            // which this initializer does not accept.
            throw new InvalidOperationException("BackstageServiceFactory has been attempted to initialize multiple times.");
        }

        // Gets the logger instance.
        var logger = BackstageServiceFactory.ServiceProvider.GetLoggerFactory().GetLogger("VsxBackstageInitializer");

        // Logs initialization status.
        logger.Trace?.Log($"BackstageServiceFactory initialized.");

        // Gets the assembly location of the VsxSettingsServices class.
        string path = typeof(VsxSettingsServices).Assembly.Location;
        logger.Trace?.Log($"Assembly location: '{path}'");

        // Initializes the TraceUtility class.
        logger.Trace?.Log("Initializing TraceUtility");
        // Information-level messages are enabled as well and go to the listener set next.
        TraceUtility.TraceInformationEnabled = true;
        TraceUtility.Sink = new MetalamaBackstageTraceListener();

        // Initializes the assembly resolution.
        logger.Trace?.Log("Initializing assembly resolution.");
        // Both the normal and the reflection-only load contexts use the same handler, so companion
        // libraries beside this assembly are found in either.
        AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
        AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += OnAssemblyResolve;

        // Initializes the PostSharp settings services.
        logger.Trace?.Log("Initializing PostSharpSettingsServices");
        NetFrameworkDefaultSystemServices.Initialize();
        PostSharpSettingsServices postSharpSettingsServices = new();
        // Settings are looked up in the folder that holds this extension's assembly.
        string vsxBackstageDirectory = Path.GetDirectoryName(path)!;
        postSharpSettingsServices.Initialize(new[] { vsxBackstageDirectory });

        // Initializes the Metalama settings services.
        logger.Trace?.Log("Initializing MetalamaSettingsServices");
        MetalamaSettingsServices metalamaSettingsServices = new(BackstageServiceFactory.ServiceProvider);

        // Initializes the combined VSX settings services.
        logger.Trace?.Log("Initializing VsxSettingsServices");
        // User settings and license managers come from both products; metrics and web links come
        // only from PostSharp, exception packaging only from Metalama.
        VsxSettingsServices settingsServices = new VsxSettingsServices(
            new VsxUserSettings(new[] { postSharpSettingsServices.UserSettings, metalamaSettingsServices.UserSettings }),
            postSharpSettingsServices.MetricsUtilities,
            metalamaSettingsServices.ExceptionPackager,
            postSharpSettingsServices.WebLinks,
            new VsxApplicationInfo(applicationInfo),
            new[] { postSharpSettingsServices.LicenseManager, metalamaSettingsServices.LicenseManager });

        // This will make VSX the default mode among all, until we inject our own service providers.
        logger.Trace?.Log("Initializing SettingsServices");
        SettingsServices.Instance = settingsServices;

        logger.Trace?.Log("Initializing PortableFormatter");
        // From here on, PortableFormatter resolves types through this binder.
        PortableFormatter.DefaultBinder = new VisualStudioSerializationBinder();
    }

    // OnAssemblyResolve is a static method which resolves an assembly when encountered.
    private static Assembly? OnAssemblyResolve(object? sender, ResolveEventArgs args)
    {
        // Extract assembly name and assembly path
        var name = new AssemblyName(args.Name);
        string assemblyPath = Path.Combine(Path.GetDirectoryName(typeof(VsxBackstageInitializer).Assembly.Location)!, name.Name + ".dll");
        // Null tells the runtime this handler did not resolve the name.
        if (!File.Exists(assemblyPath)) return null;

        // Load candidate assembly and returns it if the public keys match.
        AssemblyName candidate = AssemblyName.GetAssemblyName(assemblyPath);
        // The file is accepted only if its identity matches the request and the public key tokens
        // are equal. A missing token compares as empty, so an unsigned request matches only an
        // unsigned file.
        if (!AssemblyName.ReferenceMatchesDefinition(name, candidate) || !(name.GetPublicKeyToken() ?? Array.Empty<byte>()).SequenceEqual(candidate.GetPublicKeyToken() ?? Array.Empty<byte>())) return null;
        return Assembly.LoadFrom(assemblyPath);
    }
}
