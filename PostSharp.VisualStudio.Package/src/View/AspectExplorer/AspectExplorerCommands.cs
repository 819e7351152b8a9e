using System;
using System.ComponentModel.Design;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.View;

namespace PostSharp.VisualStudio.Package.View.AspectExplorer
{
    /// <summary>
    /// Copies the name of the selected node of the Aspect Explorer to the clipboard.
    /// </summary>
    [Immutable]
    internal sealed class CopyNameMenuCommand : DynamicMenuCommandBase
    {
        [PostSharp.Patterns.Model.Reference]
        private readonly AspectExplorerControl _control;

        public CopyNameMenuCommand( AspectExplorerControl control )
            : base( new CommandID( GuidList.GuidPostSharpPackageCmdSet, VsPackageUI.AspectPackageCmdSet.cmdAET_CopyName ) )
            => this._control = control;

        protected override void OnInvoked( object sender, EventArgs e )
        {
            if ( this._control.SelectedNode is { } node )
            {
                Clipboard.SetText( node.FullPath ?? node.ShortName );
            }
        }

        protected override void OnBeforeStatusQueried( object sender, EventArgs e ) => this.Enabled = this._control.SelectedNode != null;
    }

    /// <summary>
    /// Goes to the declaration of the selected node of the Aspect Explorer.
    /// </summary>
    [Immutable]
    internal sealed class NavigateMenuCommand : AsyncDynamicMenuCommandBase
    {
        [PostSharp.Patterns.Model.Reference]
        private readonly AspectExplorerControl _control;

        public NavigateMenuCommand( AspectExplorerControl control )
            : base( new CommandID( GuidList.GuidPostSharpPackageCmdSet, VsPackageUI.AspectPackageCmdSet.cmdAET_NavigateTo ) )
            => this._control = control;

        protected override Task OnInvokedAsync( object sender, EventArgs e, System.Threading.CancellationToken cancellationToken )
            => this._control.SelectedNode?.Declarations.FirstOrDefault() is { } declaration ? this._control.NavigateToAsync( declaration ) : Task.CompletedTask;

        protected override void OnBeforeStatusQueried( object sender, EventArgs e ) => this.Enabled = this._control.SelectedNode?.Declarations.Count > 0;
    }

    internal static class DispatcherExtensions
    {
        /// <summary>Runs the asynchronous action on the thread of the dispatcher.</summary>
        public static Task RunAsync( this Dispatcher dispatcher, Func<Task> action ) => dispatcher.InvokeAsync( action ).Task.Unwrap();
    }

    public sealed partial class AspectExplorerControl
    {
        /// <summary>Where the aspect weaver initializes the aspects of the control; no aspect is applied here.</summary>
        private void InitializeAspects()
        {
        }
    }
}
