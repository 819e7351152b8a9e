// Small working replacement of the second framework's backstage application description
// (Metalama.Backstage.Application) and path utilities (Metalama.Backstage.Utilities), written from its callers.
using System;
using System.Reflection;
using Metalama.Backstage.Diagnostics;

namespace Metalama.Backstage.Application
{
    public interface IApplicationInfo
    {
        string Name { get; }

        string? PackageVersion { get; }

        ProcessKind ProcessKind { get; }

        bool IsLongRunningProcess { get; }

        bool IsLicenseAuditEnabled { get; }

        bool IsUnattendedProcess( ILoggerFactory loggerFactory );
    }

    /// <summary>Describes an application from the assembly that implements it: its version is the assembly's.</summary>
    public abstract class ApplicationInfoBase : IApplicationInfo
    {
        private readonly Assembly _assembly;

        protected ApplicationInfoBase() : this( null ) { }

        protected ApplicationInfoBase( Assembly? assembly )
        {
            this._assembly = assembly ?? this.GetType().Assembly;
        }

        public abstract string Name { get; }

        public virtual string? PackageVersion
            => this._assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
               ?? this._assembly.GetName().Version?.ToString();

        public abstract ProcessKind ProcessKind { get; }

        public Version AssemblyVersion => this._assembly.GetName().Version!;

        public virtual bool IsLongRunningProcess => false;

        public virtual bool IsLicenseAuditEnabled => false;

        public virtual bool IsUnattendedProcess( ILoggerFactory loggerFactory ) => !Environment.UserInteractive;
    }
}

namespace Metalama.Backstage.Diagnostics
{
    public enum ProcessKind
    {
        Other,
        Compiler,
        Devenv,
        VisualStudioCodeLens,
        RoslynCodeAnalysisService,
        BackstageWorker
    }
}

namespace Metalama.Backstage.Utilities
{
    using System.IO;

    public static class MetalamaPathUtilities
    {
        /// <summary>The folder for the temporary files of the second framework's tools.</summary>
        public static string GetTempPath() => Path.GetTempPath();
    }
}
