/*
 * Implements a context-menu command that adds an aspect at the caret of the focused editor. Status
 * queries and invocations both resolve the active WPF text view and its Roslyn document context
 * through one shared helper, using services imported into a nested object. Until that object
 * reports itself initialized, the command hides itself and ignores invocations. To be visible, the
 * document's project must also reference PostSharp and the add-aspect service must accept the
 * caret position. Invoking the command hands the edit to that service together with the
 * cancellation token.
 */
using System;
using Microsoft.CodeAnalysis.Text;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.View;
using PostSharp.VisualStudio.SollaRen.Services;
using PostSharp.VisualStudio.SollaRen.Services.Language;
using PostSharp.Patterns.Threading;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Editor;
using System.ComponentModel.Design;

namespace PostSharp.VisualStudio.SollaRen.View.Options.CodeActions
{
    /// <summary>
    /// Add Aspect operation to context menu
    /// </summary>
    [Immutable]
    public sealed class AddAspectMenuCommand : AsyncDynamicMenuCommandBase
    {
        /// <summary>
        /// Shared by status queries and invocations; its imported properties are read only after
        /// IsInitialized is true.
        /// </summary>
        private readonly ImportedServices _services = new ImportedServices();

        /// <summary>
        /// The command cmdAET_AddAspect of the package's command set (see the command table of the package).
        /// </summary>
        public AddAspectMenuCommand()
            : base( new CommandID( new Guid( "8d8166cc-6397-40a7-9e2f-916f74c975a7" ), 0x600 ) )
        {
        }
        
        /// <summary>
        /// The base class hands an exception thrown here to the exception handler, as nothing
        /// returns it to a caller.
        /// </summary>
        protected override async Task OnInvokedAsync( object sender, EventArgs e, CancellationToken cancellationToken )
        {
            // An invocation can arrive before the imports are ready, and returning quietly avoids
            // reading unset services.
            if ( !this._services.IsInitialized )
            {
                return;
            }
            
            var (activeTextView, roslynDocumentContext) = this.GetActiveRoslynDocumentContext();
           
            // There is nothing to edit without a focused view, a solution, or a Roslyn context for
            // the buffer.
            if (activeTextView is null || roslynDocumentContext is null)
            {
                return;
            }
            
            await this._services.AddAspectService.AddAspectToCaretPositionAsync(activeTextView, roslynDocumentContext, cancellationToken);
        }
   
        
        protected override void OnBeforeStatusQueried(object sender, EventArgs e)
        {
            // The menu entry stays hidden until the services exist, so it cannot be chosen while
            // uninitialized.
            if (!_services.IsInitialized)
            {
                Visible = false;
                return;
            }
            
            var (activeView, roslynDocumentContext) = GetActiveRoslynDocumentContext();
            if (activeView == null || roslynDocumentContext == null)
            {
                Visible = false;
                return;
            }
            
            // Checked before the service call, so documents in projects without a PostSharp
            // reference never reach CanAddAspectToCaretPosition.
            if (!roslynDocumentContext.RoslynDocument.Project.IsPostSharpReferenced())
            {
                Visible = false;
                return;           
            }
            
            Visible = this._services.AddAspectService.CanAddAspectToCaretPosition( activeView, roslynDocumentContext );
        }

        private bool TryGetActiveTextView( out IWpfTextView activeView )
        {
            // A value of 1 requires the view to have focus, and a null buffer accepts a view on
            // any buffer; any HRESULT other than S_OK counts as failure.
            var hr = this._services.VsTextManager.GetActiveView( fMustHaveFocus                                                 : 1,
                                                                   pBuffer                                                        : null,
                                                                   ppView                                                         : out IVsTextView vsView );

            if ( hr != VSConstants.S_OK )
            {
                activeView = null;
                return false;
            }

            // The adapter can yield null for a view with no WPF counterpart, and the method then
            // returns false.
            activeView = this._services.VsEditorAdaptersFactoryService.GetWpfTextView( vsView );
            return activeView != null;
        }
        
        private (IWpfTextView activeView, RoslynDocumentInfo roslynDocumentContext) GetActiveRoslynDocumentContext()
        {
            var solution = this._services.WorkspaceInfo.Solution;
            
            // The solution is tested first, so the text manager is not queried when the workspace
            // has no solution.
            if (solution == null || !this.TryGetActiveTextView(out var activeView))
            {
                return (null, null);
            }

            // Maps the snapshot to the Roslyn document open in the current context, including
            // unsaved edits; the resulting context may be null, which both callers check.
            var activeDocument = ((ITextView) activeView).TextSnapshot.GetOpenDocumentInCurrentContextWithChanges();
            var roslynDocumentContext = solution.GetRoslynDocumentContext(activeDocument);
            
            return (activeView, roslynDocumentContext);
        }
        
        
        private class ImportedServices : AsyncInitializedObject
        {
            [Import] public IWorkspaceInfo WorkspaceInfo { get; private set; }

            [Import] public IAddAspectService AddAspectService { get; private set; }

            [Import] public IVsTextManager VsTextManager { get; private set; }

            [Import] public IVsEditorAdaptersFactoryService VsEditorAdaptersFactoryService { get; private set; }
        }
    }
}
