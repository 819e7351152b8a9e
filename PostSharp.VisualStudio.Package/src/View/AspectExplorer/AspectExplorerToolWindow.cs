/*
 * Builds the Aspect Explorer tool window pane. The constructor creates the hosted control, sets it
 * as the pane content, and then waits for the imported services to initialize. Once they have,
 * OnPackageInitializedAsync reports feature usage and binds the window's menu commands through the
 * imported command service. Each option command pairs an action that sets one upper- or
 * lower-panel grouping or sort value with a test for whether that value is current. The remaining
 * commands open licensing settings, a licensing program or documentation, or act on the control.
 */
using System;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using PostSharp.VisualStudio.Abstractions.Utils;
using PostSharp.VisualStudio.Package.View.MenuCommands;
using PostSharp.VisualStudio.Package.View.MenuCommands.Web;
using PostSharp.VisualStudio.Package.View.Options;
using PostSharp.VisualStudio.Abstractions.Options;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.Settings.Abstractions;

namespace PostSharp.VisualStudio.Package.View.AspectExplorer
{
    /// <summary>
    /// This class implements the tool window exposed by this package and hosts a user control.
    /// </summary>
    /// <remarks>
    /// In Visual Studio tool windows are composed of a frame (implemented by the shell) and a pane, 
    /// usually implemented by the package implementer.
    /// <para>
    /// This class derives from the ToolWindowPane class provided from the MPF in order to use its 
    /// implementation of the IVsWindowPane interface.
    /// </para>
    /// </remarks>
    [Guid("30D6CDDF-5198-40A6-8ED8-946AC973989F")]
    [ThreadAffine]
    public sealed partial class AspectExplorerToolWindow : ToolWindowPane
    {
        /// <summary>
        /// Created once in the constructor, shown as the pane content, handed to the copy-name and
        /// navigate commands, and disposed together with the pane.
        /// </summary>
        private readonly AspectExplorerControl _control;
        /// <summary>
        /// Initialized at its declaration, so it exists before the constructor subscribes to its
        /// initialization.
        /// </summary>
        private readonly ImportedServices _services = new ImportedServices();

        /// <summary>
        /// TaskScheduler.FromCurrentSynchronizationContext captures the synchronization context of
        /// the thread running this constructor, so the pane must be created on a thread that has
        /// one. Because ContinueWith gets no continuation options, the continuation runs whether
        /// initialization completes, faults or is cancelled.
        /// </summary>
        public AspectExplorerToolWindow() : base( null )
        {
            this.Caption = "Aspect Explorer";
            this.BitmapResourceID = 308;
            this.BitmapIndex = 0;

            this._control = new AspectExplorerControl();
            this.Content = this._control;

            // Command binding waits until the imported services are initialized. The continuation
            // runs on the UI thread's synchronization context, and it is cancelled when the application closes.
            this._services.WhenInitializedAsync( ApplicationClosingCancellation.Token )
                .ContinueWith( _ => this.OnPackageInitializedAsync(), TaskScheduler.FromCurrentSynchronizationContext() );
        }

        /// <summary>
        /// Does all its work synchronously and returns an already completed task on every path.
        /// </summary>
        private Task OnPackageInitializedAsync()
        {
            // Usage is reported before the service check, so it is recorded even when no command
            // gets bound.
            SettingsServices.Instance.MetricsUtilities.ReportFeatureUsage( nameof( AspectExplorerToolWindow ) );

            // Create and configure commands available from the tool window menu.
            var menuCommandService = this._services.MenuCommandService;

            // Without the command service, the error is traced and no command is bound, but the
            // control stays in place as the pane content.
            if ( menuCommandService == null )
            {
                TraceUtility.TraceError( "Cannot get IMenuCommandService for AspectExplorerToolWindow." );
                return Task.CompletedTask;
            }

            // The next three commands choose the lower panel's sort order. Each gets an action
            // that sets one value and a test that is true only while that value is current.
            menuCommandService.BindCommand( new AspectExplorerOptionsMenuCommand(
                1028,
                options => options.LowerPanelSortOrder = CodeSortOrder.Source,
                options => options.LowerPanelSortOrder == CodeSortOrder.Source ) );

            menuCommandService.BindCommand( new AspectExplorerOptionsMenuCommand(
                1030,
                options => options.LowerPanelSortOrder = CodeSortOrder.Target,
                options => options.LowerPanelSortOrder == CodeSortOrder.Target ) );

            menuCommandService.BindCommand( new AspectExplorerOptionsMenuCommand(
                1029,
                options => options.LowerPanelSortOrder = CodeSortOrder.SourceThenTarget,
                options => options.LowerPanelSortOrder == CodeSortOrder.SourceThenTarget ) );

            // Four commands choose the upper panel's grouping, following the same set-and-test
            // pattern.
            menuCommandService.BindCommand( new AspectExplorerOptionsMenuCommand( 
                776,
                options => options.UpperPanelGrouping = CodeGrouping.Target,
                options => options.UpperPanelGrouping == CodeGrouping.Target ) );

            menuCommandService.BindCommand( new AspectExplorerOptionsMenuCommand( 
                775,
                options => options.UpperPanelGrouping = CodeGrouping.Source,
                options => options.UpperPanelGrouping == CodeGrouping.Source ) );

            menuCommandService.BindCommand( new AspectExplorerOptionsMenuCommand( 
                778,
                options => options.UpperPanelGrouping = CodeGrouping.SourceThenTarget,
                options => options.UpperPanelGrouping == CodeGrouping.SourceThenTarget ) );

            menuCommandService.BindCommand( new AspectExplorerOptionsMenuCommand( 
                777,
                options => options.UpperPanelGrouping = CodeGrouping.TargetThenSource,
                options => options.UpperPanelGrouping == CodeGrouping.TargetThenSource ) );


            // Three commands choose the upper panel's sort order, mirroring the lower panel's
            // three.
            menuCommandService.BindCommand( new AspectExplorerOptionsMenuCommand( 
                772,
                options => options.UpperPanelSortOrder = CodeSortOrder.Source,
                options => options.UpperPanelSortOrder == CodeSortOrder.Source ) );

            menuCommandService.BindCommand( new AspectExplorerOptionsMenuCommand( 
                774,
                options => options.UpperPanelSortOrder = CodeSortOrder.Target,
                options => options.UpperPanelSortOrder == CodeSortOrder.Target ) );

            menuCommandService.BindCommand( new AspectExplorerOptionsMenuCommand( 
                773,
                options => options.UpperPanelSortOrder = CodeSortOrder.SourceThenTarget,
                options => options.UpperPanelSortOrder == CodeSortOrder.SourceThenTarget ) );

            menuCommandService.BindCommand( new ShowOptionPageCommand<LicensingOptionsPage>( 
                518 ));

            // Unlike the other commands here, this one receives a full CommandID built from the
            // package command set, together with the "/license" argument.
            menuCommandService.BindCommand(
                new StartUiProgramMenuCommand( new CommandID( GuidList.GuidPostSharpPackageCmdSet, 549 ),
                    "/license", false ) );

            // Binds a browser command for the general documentation link.
            menuCommandService.BindCommand( new OpenWebBrowserMenuCommand( 
                546,
                Links.GeneralDocumentation,
                "AspectBrowser",
                null ) );

            // Both commands receive the hosted control, the same instance that is disposed with
            // the pane.
            menuCommandService.BindCommand( new CopyNameMenuCommand( this._control ) );
            menuCommandService.BindCommand( new NavigateMenuCommand( this._control ) );

            return Task.CompletedTask;
        }
    }
}
