using Metalama.Backstage.Diagnostics;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Backstage;

/// <summary>
/// Marked immutable because one shared Instance serves the whole process. It describes a
/// long-running devenv process that is never treated as unattended and always has license audit
/// enabled.
/// </summary>
[Immutable]
// The VsxBackstageApplicationInfo class represents the application information for the VSX backstage, which is a type of immutable object.
public class VsxBackstageApplicationInfo : Metalama.Backstage.Application.ApplicationInfoBase
{
    // Singleton instance of the VsxBackstageApplicationInfo class.
    public static readonly VsxBackstageApplicationInfo Instance = new ();

    // Returns the name of the VSX backstage application.
    public override string Name => "Metalama VSX";

    // Returns the kind of process that the VSX backstage application is running in.
    public override ProcessKind ProcessKind => ProcessKind.Devenv;

    // Indicates whether the process is a long running process.
    public override bool IsLongRunningProcess => true;

    // Indicates whether an unattended process is running.
    public override bool IsUnattendedProcess(ILoggerFactory loggerFactory) => false;

    // Indicates whether license audit is enabled.
    public override bool IsLicenseAuditEnabled => true;
}
