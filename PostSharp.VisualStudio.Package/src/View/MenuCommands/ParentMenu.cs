/*
 * Registers a command id in the package command set with an empty invocation handler, so choosing
 * it performs no action.
 */
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.View;

namespace PostSharp.VisualStudio.Package.View.MenuCommands;

[Immutable]
public sealed class ParentMenu : StaticMenuCommandBase
{
    public ParentMenu( int commandId ) : base( new System.ComponentModel.Design.CommandID( GuidList.GuidPostSharpPackageCmdSet, commandId ) ) { }

    protected override void OnInvoked()
    {
    }
}
