/*
 * Disposes the base pane first, then the hosted control that the constructor created as content.
 */
namespace PostSharp.VisualStudio.Package.View.AspectExplorer
{
    public sealed partial class AspectExplorerToolWindow
    {
        protected override void Dispose( bool disposing )
        {
            base.Dispose( disposing );
            this._control.Dispose();
        }
    }
}
