using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PostSharp.VisualStudio.Abstractions.View
{
    /// <summary>
    /// Gives a WinForms control the colors of the IDE's theme.
    /// </summary>
    public interface IThemeService
    {
        Task ApplyThemeAsync( Control control, CancellationToken cancellationToken = default );
    }
}
