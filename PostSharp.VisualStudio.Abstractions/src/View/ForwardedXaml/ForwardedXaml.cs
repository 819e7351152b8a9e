/*
 * Thin wrappers that re-expose Visual Studio shell UI types under this namespace: a dialog window
 * subclass that adds only a parameterless constructor, and brush resource keys forwarded from
 * shell.VsBrushes.
 */
#region

using Microsoft.VisualStudio.ComponentModelHost;
using shell = Microsoft.VisualStudio.Shell;
using native = Microsoft.VisualStudio.Shell.Interop;

#endregion

#pragma warning disable CS1591

namespace PostSharp.VisualStudio.Abstractions.View.ForwardedXaml
{
	public class DialogWindow : Microsoft.VisualStudio.PlatformUI.DialogWindow
	{
		public DialogWindow()
		{
		}
	}

	/// <summary>
	/// Each key is a property rather than a field, so every read goes to shell.VsBrushes instead of
	/// keeping a copy taken when this type is initialized.
	/// </summary>
	public static class VsBrushes
	{
		public static object GridLineKey => shell.VsBrushes.GridLineKey;
		public static object PanelHyperlinkKey => shell.VsBrushes.PanelHyperlinkKey;
		public static object ToolWindowBackgroundKey => shell.VsBrushes.ToolWindowBackgroundKey;
		public static object ToolWindowTextKey => shell.VsBrushes.ToolWindowTextKey;
		public static object GridHeadingBackgroundKey => shell.VsBrushes.GridHeadingBackgroundKey;
		public static object GridHeadingTextKey => shell.VsBrushes.GridHeadingTextKey;
		public static object HighlightKey => shell.VsBrushes.HighlightKey;
		public static object HighlightTextKey=> shell.VsBrushes.HighlightTextKey;
		public static object ScrollBarBackgroundKey => shell.VsBrushes.ScrollBarBackgroundKey;
	}
}
