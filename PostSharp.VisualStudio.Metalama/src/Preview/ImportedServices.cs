/*
 * Holds the services that PreviewCommand reads through its _services field: the Metalama service
 * provider, the wait-dialog factory, the info bar, the active-document tracker, the workspace
 * provider and the DTE automation object. Setters are private and PreviewCommand only reads these
 * properties. It checks IsInitialized before using them only in its menu status query.
 */
using EnvDTE;
using JetBrains.Annotations;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Metalama.Framework.DesignTime.Contracts;
using Metalama.Framework.DesignTime.Contracts.EntryPoint;
using Metalama.Framework.DesignTime.VisualStudio.Shims;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Services;
using PostSharp.VisualStudio.Abstractions.Services.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.View;
using System.ComponentModel.Composition;

namespace PostSharp.VisualStudio.Metalama.Preview;

using PostSharp.VisualStudio.Abstractions.Tasks;

internal partial class PreviewCommand // ImportedServices
{
    [LoaderImportRequestModes(Requests = ImportRequestModes.NonImplicit)]
    private class ImportedServices : AsyncInitializedObject
    {
        public MetalamaServiceProvider MetalamaServiceProvider { get; private set; }

        public IVsThreadedWaitDialogFactory ThreadedWaitDialogFactory { get; private set; }

        public IInfoBarService InfoBarService { get; private set; }

        public ActiveDocumentTracker ActiveDocumentTracker { get; private set; }

        public WorkspaceProvider WorkspaceProvider { get; private set; }

        /// <summary>
        /// Used to open a transformed file that has no input to compare against, and to raise the
        /// command that opens the diff window.
        /// </summary>
        public DTE DTE { get; private set; }
    }
}
