using System.Windows.Controls;

namespace PostSharp.Settings.Controls
{
    /// <summary>
    /// A button of a wizard page that starts one of the choices the page offers.
    /// </summary>
    public class CommandButton : Button
    {
    }
}
