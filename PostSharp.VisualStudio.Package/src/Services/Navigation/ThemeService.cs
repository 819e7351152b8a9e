/*
 * Colors a WinForms control tree with the IDE's tool-window theme. ApplyThemeAsync moves to the UI
 * thread, reads the current tool-window background and text colors once, and hands them to the
 * recursive Apply.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Shell;
using PostSharp.VisualStudio.Abstractions.View;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;

namespace PostSharp.VisualStudio.Package.Services.Navigation;

/// <summary>
/// Gives a WinForms control and its children the background and text colors of the IDE's current theme.
/// </summary>
[OwnExport( typeof(IThemeService) )]
internal class ThemeService : IThemeService
{
    public async Task ApplyThemeAsync( Control control, CancellationToken cancellationToken = default )
    {
        // The colors are read and the controls changed only after this switch, so a cancelled
        // token stops the call before any control is touched.
        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync( cancellationToken );

        Apply( control, VSColorTheme.GetThemedColor( EnvironmentColors.ToolWindowBackgroundColorKey ), VSColorTheme.GetThemedColor( EnvironmentColors.ToolWindowTextColorKey ) );
    }

    /// <summary>
    /// Paints the parent before its children, passing the same two colors down so the whole tree
    /// matches.
    /// </summary>
    private static void Apply( Control control, System.Drawing.Color background, System.Drawing.Color foreground )
    {
        control.BackColor = background;
        control.ForeColor = foreground;

        foreach ( Control child in control.Controls )
        {
            Apply( child, background, foreground );
        }
    }
}
