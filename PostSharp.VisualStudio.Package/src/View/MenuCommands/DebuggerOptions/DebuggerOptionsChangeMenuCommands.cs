/*
 * Defines menu commands that change the debugger options and save them. The base class builds each
 * command's identifier from the package command-set GUID and the id a subclass passes in. It also
 * holds an import container for the `IDebuggerOptions` service. When a command is clicked, the
 * sealed `OnInvoked` checks that the container is initialized, calls `GetEditable` on the options
 * and hands the result to the subclass. Each subclass changes one or both flags and then calls
 * `Save`.
 */
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Serialization;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.View;
using PostSharp.VisualStudio.Abstractions.Options;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;

namespace PostSharp.VisualStudio.Package.View.MenuCommands.DebuggerOptions
{
    [Immutable]
    public abstract class DebuggerOptionsChangeMenuCommandBase : StaticMenuCommandBase
    {
        /// <summary>
        /// Created in the constructor, so each command instance has its own container, and read
        /// only through the sealed `OnInvoked`.
        /// </summary>
        private readonly ImportedServices _services;

        /// <summary>
        /// Only the id differs between commands; the GUID is shared, so each subclass picks its
        /// menu entry by the id it passes.
        /// </summary>
        protected DebuggerOptionsChangeMenuCommandBase( int commandId ) : base( new System.ComponentModel.Design.CommandID( GuidList.GuidPostSharpPackageCmdSet, commandId ) )
        {
            this._services = new ImportedServices();
        }

        /// <summary>
        /// `DebuggerOptions` is set through the `[Import]` attribute, and `OnInvoked` reads it only
        /// once `IsInitialized` is true.
        /// </summary>
        private class ImportedServices : AsyncInitializedObject
        {
            /// <summary>
            /// Gets the imported <see cref="IDebuggerOptions"/> service.
            /// </summary>
            [Import]
            public IDebuggerOptions DebuggerOptions { get; private set; }
        }

        /// <summary>
        /// Overrides get the result of `GetEditable` and must call `Save` themselves for a change
        /// to persist.
        /// </summary>
        protected abstract void OnInvoked(IDebuggerOptions options);

        /// <summary>
        /// Sealed so that every command passes the initialization check; a click before
        /// initialization does nothing.
        /// </summary>
        protected sealed override void OnInvoked()
        {
            {
                // Check if the services are initialized
                if (_services.IsInitialized)
                {
                    // Pass the editable copy of the imported options to derived class
                    OnInvoked((IDebuggerOptions) _services.DebuggerOptions.GetEditable());
                }
            }
        }
    }

    [Immutable]
    public sealed class PrettifyCallstackDebuggerMenuCommand : DebuggerOptionsChangeMenuCommandBase
    {
        public PrettifyCallstackDebuggerMenuCommand() : base( VsPackageUI.AspectPackageCmdSet.cmdDebug_PrettifyCallStack ) { }

        protected override void OnInvoked(IDebuggerOptions options)
        {
            {
                // Toggle the option value
                options.FilterCallStack = !options.FilterCallStack;

                // Persist the new value to settings
                options.Save();
            }
        }
    }

    [Immutable]
    public sealed class ResetDebuggingOptionsMenuCommand : DebuggerOptionsChangeMenuCommandBase
    {
        public ResetDebuggingOptionsMenuCommand() : base( VsPackageUI.AspectPackageCmdSet.cmdDebug_ResetDebuggingOptions ) { }

        protected override void OnInvoked(IDebuggerOptions options)
        {
            {
                // Reset to defaults
                options.FilterCallStack = true;
                // Both flags end as true whatever they were before, so a second reset changes
                // nothing.
                options.StepOverAspects = true;

                // Persist the new values to settings
                options.Save();
            }
        }
    }

    [Immutable]
    public sealed class StepIntoAspectsDebuggerMenuCommand : DebuggerOptionsChangeMenuCommandBase
    {
        public StepIntoAspectsDebuggerMenuCommand() : base( VsPackageUI.AspectPackageCmdSet.cmdDebug_StepIntoAspects ) { }

        /// <summary>
        /// The flag is `StepOverAspects`; for example, if it is true, one click sets it to false
        /// and a second click sets it back to true.
        /// </summary>
        protected override void OnInvoked(IDebuggerOptions options)
        {
            {
                // Toggle the option value
                options.StepOverAspects = !options.StepOverAspects;

                // Persist the new value to settings
                options.Save();
            }
        }
    }
}
