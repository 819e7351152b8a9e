using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.VisualStudio.Shell;
using PostSharp.Settings.Licensing;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.View;

namespace PostSharp.VisualStudio.Package.View.Options
{
    /// <summary>
    /// Licensing options in the Visual Studio options dialog box.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("CE8924E4-75FC-4950-A1DC-8B4943E35BD8")]
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    public class LicensingOptionsPage : WpfBasedOptionsPage
    {
        /// <summary>
        /// Name of the options dialog page, displayed in its tree.
        /// </summary>
        public const string Name = "License";

        /// <summary>
        /// Creates a new <see cref="T:PostSharp.Settings.Licensing.LicensingControl" />.
        /// </summary>
        /// <returns>A <see cref="T:PostSharp.Settings.Licensing.LicensingControl" />.</returns>
        protected override async Task<UserControl> CreateWpfControlAsync()
        {
            ImportedServices services = new ImportedServices();
            // Customizations is only filled once initialization completes, so it has to be awaited
            // before it is read below.
            await services.WhenInitializedAsync(CancellationToken.None);

            // The control and its brushes are WPF objects, so everything after this point has to
            // run on the main thread; the earlier await may resume on a pool thread.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            // In high-contrast mode the tile uses the system window brush so it follows the user's
            // theme; otherwise it is fixed to white (255, 255, 255).
            return new LicensingControl(new LicenseRegistrationProcessCustomizations(services.Customizations))
            {
                Background = Brushes.Transparent,
                TileBrush = SystemParameters.HighContrast
                    ? SystemColors.WindowBrush
                    : new SolidColorBrush(Color.FromRgb(255, 255, 255))
            };
        }

        /// <summary>
        /// Called after the wpf control is available and accessible.
        /// </summary>
        /// <returns>
        /// A task instance that represents the asynchronous operation.
        /// </returns>
        protected override async Task OnActivateAsync()
        {
            (await this.GetWpfControlAsync<LicensingControl>()).OnActivated();
        }

        /// <summary>
        /// Called after <see cref="M:PostSharp.VisualStudio.Abstractions.View.WpfBasedOptionsPage.CreateWpfControlAsync" /> on the main thread.
        /// </summary>
        /// <returns>
        /// A task instance that represents the asynchronous operation.
        /// </returns>
        protected override async Task OnLoadedAsync()
        {
            (await this.GetWpfControlAsync<LicensingControl>()).ReloadSettings();
        }

        /// <summary>
        /// Called after <see cref="M:PostSharp.VisualStudio.Package.View.Options.LicensingOptionsPage.OnLoadedAsync" /> executed successfully.
        /// </summary>
        /// <returns>
        /// A task instance that represents the asynchronous operation.
        /// </returns>
        protected override async Task OnApplyAsync()
        {
            (await this.GetWpfControlAsync<LicensingControl>()).SaveSettings();
        }

        /// <summary>
        /// Holder for the services this page imports; a fresh instance is created each time the
        /// control is built.
        /// </summary>
        private class ImportedServices : AsyncInitializedObject
        {
            /// <summary>
            /// Any number of customizations may be imported, and all of them are passed to the
            /// registration process together.
            /// </summary>
            [Import]
            public IReadOnlyList<ILicenseRegistrationProcessCustomization> Customizations { get; private set; }
        }
    }
}
