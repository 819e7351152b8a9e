/*
 * Menu command that opens the metrics tool window, enabling itself only when the workspace has a
 * loaded solution where at least one project target's aspect framework supports metrics.
 */
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Settings;
using PostSharp.Settings.Profiling;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Package.View.MenuCommands;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;


namespace PostSharp.VisualStudio.Package.View.Metrics;

[SuppressMessage( "Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Instantiated by the CommandTable" )]
internal class OpenMetricsToolWindowMenuCommand : OpenToolWindowMenuCommand<MetricsToolWindow>
{
    [Import]
    private AsyncRef<IWorkspaceInfo> Workspace { get; set; }

    public OpenMetricsToolWindowMenuCommand() : base( VsPackageUI.AspectPackageCmdSet.cmdMetrics ) { }

    protected override void OnBeforeStatusQueried( object sender, EventArgs e )
    {
        var ws = this.Workspace;
        // Value is read only when IsAvailable is true; otherwise workspace stays null and the
        // command is disabled.
        var workspace = ws.IsAvailable ? ws.Value : null;
        // Example: two projects whose targets all report no metrics support leave the command
        // disabled, while one supporting target enables it.
        this.Enabled = workspace is { Solution: not null } && this.Workspace.Value.Solution.Projects.SelectMany( p => p.Targets ).Any( t => t.AspectFramework.AreMetricsSupported );
    }
}
