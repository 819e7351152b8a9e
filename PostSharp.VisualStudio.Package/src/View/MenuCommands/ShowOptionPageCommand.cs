/*
 * Opens the IDE options page of type TOptionPage when its menu item is invoked, by passing that
 * type to the IDE service held in a nested imported-services object. The command ID pairs the
 * package's command-set GUID with the number given to the constructor, so one generic class can
 * serve several option-page menu items.
 */
namespace PostSharp.VisualStudio.Package.View.MenuCommands
{
    using Microsoft.VisualStudio.Shell;
    using PostSharp.Patterns.Model;
    using PostSharp.Patterns.Threading;
    using PostSharp.VisualStudio.Abstractions;
    using PostSharp.VisualStudio.Abstractions.DependencyInjection;
    using PostSharp.VisualStudio.Abstractions.Services;
    using PostSharp.VisualStudio.Abstractions.View;

    [Immutable]
    public sealed class ShowOptionPageCommand<TOptionPage> : StaticMenuCommandBase
        where TOptionPage : UIElementDialogPage
    {
        private readonly ImportedServices _services;

        public ShowOptionPageCommand( int commandId ) : base( new System.ComponentModel.Design.CommandID( GuidList.GuidPostSharpPackageCmdSet, commandId ) )
        {
            this._services = new ImportedServices();
        }

        [ThreadAffine]
        private class ImportedServices : AsyncInitializedObject
        {
            [Import]
            public IIdeService IdeService { get; private set; }
        }

        protected override void OnInvoked()
        {
            // The page is identified by its type alone; the generic constraint keeps it a
            // UIElementDialogPage.
            this._services.IdeService.ShowOptionPage( typeof(TOptionPage) );
        }
    }
}
