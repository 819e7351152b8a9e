/*
 * An options page that hosts a WPF control, created on request with a transparent background; each
 * time the page loads, it awaits that control and calls its Reload.
 */
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media;
using PostSharp.Settings.Ceip;
using PostSharp.VisualStudio.Abstractions.View;

namespace PostSharp.VisualStudio.Package.View.Options
{
  /// <summary>
  /// COM visibility and a fixed GUID give the page class a stable COM identity.
  /// </summary>
  [ComVisible(true)]
  [Guid("7FB3E9AD-D539-46B9-BFA7-EBA70CD60BE6")]
  public class TelemetryOptionsPage : WpfBasedOptionsPage
  {
    public const string Name = "Privacy";

    protected override async Task OnLoadedAsync()
    {
      // We can afford awaiting this here because it will block a Task, not anything GUI-related.
      var child = await this.GetWpfControlAsync<TelemetryOptionsControl>();
      child.Reload();
    }

    protected override Task<UserControl> CreateWpfControlAsync()
    {
      TelemetryOptionsControl child = new TelemetryOptionsControl();
      // Transparent lets the host page's background show through the control.
      child.Background = Brushes.Transparent;
      return Task.FromResult((UserControl)child);
    }
  }
}
