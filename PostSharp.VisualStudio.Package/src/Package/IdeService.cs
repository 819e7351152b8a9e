/*
 * Gives the package access to Visual Studio shell UI: it shows the package's context menus at a
 * screen point and opens option pages. The IVsUIShell service is imported as an AsyncRef and
 * awaited before each use. The class is marked thread-affine.
 */
using PostSharp.Aspects.Dependencies;
using PostSharp.Aspects.Internals;
using PostSharp.Constraints;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Services;
using System;
using System.Threading;
using Microsoft.VisualStudio.Shell.Interop;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Package.Package
{
    [ThreadAffine]
    [OwnExport( typeof(IIdeService) )]
    internal class IdeService : IIdeService, IThreadAffineService
    {
        [Import]
        private AsyncRef<IVsUIShell> UiShell { get; set; }
        
        public async ValueTask ShowContextMenuAsync( ContextMenuId contextMenuId, System.Windows.Point position, CancellationToken cancellationToken )
        {
            // Nodes of the lower pane (aspect effects) open the lower context menu; any other id opens the
            // upper one.
            uint commandId = contextMenuId == ContextMenuId.AspectEffectNode ? 4101u : 4098u;
            // The cast to short truncates each coordinate because POINTS stores 16-bit values; for
            // example, an X of 120.7 becomes 120.
            POINTS[] points = new[] { new POINTS() { x = (short) position.X, y = (short) position.Y } };
            IVsUIShell uiShell = await this.UiShell.GetValueAsync( cancellationToken );
            uiShell.ShowContextMenu( 0u, ref GuidList.GuidPostSharpPackageCmdSet, (int) commandId, points, null );
        }

        /// <summary>
        /// The cast throws InvalidCastException if CommonPackage.Instance is not a Visual Studio
        /// Shell Package.
        /// </summary>
        public void ShowOptionPage( Type type) => ((Microsoft.VisualStudio.Shell.Package) CommonPackage.Instance).ShowOptionPage(type);
    }
}
