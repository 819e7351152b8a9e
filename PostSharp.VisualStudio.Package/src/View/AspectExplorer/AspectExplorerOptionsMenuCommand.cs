/*
 * Runs a Visual Studio menu command that edits or reflects Aspect Explorer options through two
 * caller-supplied delegates. On invoke, it gets editable options, passes them to the execute
 * delegate, then saves them. On status query, it sets the menu item's Checked state from the
 * status delegate. Both handlers return early until the imported options service reports it is
 * initialized.
 */
using System;
using System.ComponentModel.Design;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Options;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.View;

namespace PostSharp.VisualStudio.Package.View.AspectExplorer;

[Immutable]
public sealed class AspectExplorerOptionsMenuCommand : DynamicMenuCommandBase
{
         public delegate void ExecuteCommandHandler( IAspectExplorerOptions options );

        public delegate bool? GetCommandStatusHandler( IAspectExplorerOptions options );

        private ExecuteCommandHandler? _execute;

        private GetCommandStatusHandler? _getStatus;

        private readonly ImportedServices _services;

        public AspectExplorerOptionsMenuCommand( int commandId, ExecuteCommandHandler execute, GetCommandStatusHandler getStatus )
            : base( new CommandID( GuidList.GuidPostSharpPackageCmdSet, commandId ) )
        {
            this._execute = execute;
            this._getStatus = getStatus;
            this._services = new ImportedServices();
        }

        protected override void OnInvoked( object sender, EventArgs e )
        {
            if ( !this._services.IsInitialized )
            {
                return;
            }

            var options = (IAspectExplorerOptions) this._services.AspectExplorerOptions.GetEditable();

            // Save runs only after the delegate returns, so changes the delegate makes are
            // persisted.
            this._execute!( options );

            options.Save();
        }

        protected override void OnBeforeStatusQueried( object sender, EventArgs e )
        {
            if ( !this._services.IsInitialized )
            {
                return;
            }

            // Status is read from the options service itself rather than an editable instance; a
            // null result leaves Checked as it was.
            var val = this._getStatus!( this._services.AspectExplorerOptions );

            if ( val.HasValue )
            {
                ( (MenuCommand) sender ).Checked = val.Value;
            }
        }

        /// <summary>
        /// Holds the imported options service whose IsInitialized flag gates both handlers.
        /// </summary>
        private class ImportedServices : AsyncInitializedObject
        {
            [Import]
            public IAspectExplorerOptions AspectExplorerOptions { get; private set; }
        }
}
