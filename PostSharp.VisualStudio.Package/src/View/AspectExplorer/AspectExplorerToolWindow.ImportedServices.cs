/*
 * Holds the services that the tool window imports. The window waits for this object to finish
 * initializing before it binds its menu commands through the imported command service.
 */
using Microsoft.VisualStudio.Shell;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Package.View.AspectExplorer
{
    public sealed partial class AspectExplorerToolWindow
    {
        [ThreadAffine]
        private class ImportedServices : AsyncInitializedObject
        {
            [Import]
            public OleMenuCommandService MenuCommandService { get; private set; }
        }
    }
}
