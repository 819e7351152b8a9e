/*
 * A menu command, bound by its command id to the package's command set, that opens the tool window
 * of type TToolWindow when invoked, but only after the licensing service confirms a license.
 */
using JetBrains.Annotations;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Services;
using PostSharp.VisualStudio.Abstractions.View;
using PostSharp.VisualStudio.Package.Services;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Package.View.MenuCommands;

[SuppressMessage( "Microsoft.Usage", "CA2238:ImplementSerializationMethodsCorrectly" )]
public class OpenToolWindowMenuCommand<TToolWindow> : AsyncDynamicMenuCommandBase
    where TToolWindow : ToolWindowPane
{
    /// <summary>
    /// Set by import rather than through the constructor, and only read inside OnInvokedAsync.
    /// </summary>
    [Import]
    private AsyncRef<IToolWindowManager> ToolWindowManager { get; set; }

    [Import]
    private AsyncRef<ILicensingService> LicensingService { get; set; }

    public OpenToolWindowMenuCommand( int commandId ) : base( new System.ComponentModel.Design.CommandID( GuidList.GuidPostSharpPackageCmdSet, commandId ) ) { }

    protected override async Task OnInvokedAsync(
        object sender,
        EventArgs e,
        CancellationToken cancellationToken )
    {
        // Each service is awaited from its AsyncRef before use; a failed license check shows
        // nothing and raises no error.
        if ( await ( await this.LicensingService!.GetValueAsync( cancellationToken ) ).CheckLicenseAsync( cancellationToken ) )
        {
            await ( await this.ToolWindowManager!.GetValueAsync( cancellationToken ) ).ShowToolWindowAsync<TToolWindow>();
        }
    }

    /// <summary>
    /// Overridden with an empty body, so this command does nothing when its status is queried.
    /// </summary>
    protected override void OnBeforeStatusQueried( object sender, EventArgs e )
    {
    }
}
