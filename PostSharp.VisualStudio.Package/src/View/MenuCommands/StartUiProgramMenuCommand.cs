/*
 * Passes stored arguments and an elevation flag to UserSettings.StartUiProgram when its menu item
 * is invoked; both are fixed at construction, so each instance always launches the same way.
 */
namespace PostSharp.VisualStudio.Package.View.MenuCommands
{
    using PostSharp.Patterns.Threading;
    using PostSharp.Sdk.User;
    using PostSharp.VisualStudio.Abstractions;
    using PostSharp.VisualStudio.Abstractions.View;

    [Immutable]
    public sealed class StartUiProgramMenuCommand : StaticMenuCommandBase
    {
        private readonly string _arguments;

        private readonly bool _startWithElevation;

        /// <summary>
        /// Unlike ShowOptionPageCommand, the caller supplies the whole CommandID, so any
        /// command-set GUID can be used.
        /// </summary>
        public StartUiProgramMenuCommand( System.ComponentModel.Design.CommandID commandId, string arguments, bool startWithElevation ) : base( commandId )
        {
            this._arguments = arguments;
            this._startWithElevation = startWithElevation;
        }

        protected override void OnInvoked()
        {
            UserSettings.StartUiProgram( this._arguments, this._startWithElevation );
        }
    }
}
