/*
 * Hosts a WPF control inside a Visual Studio options dialog page and shows a "Loading..."
 * placeholder until that control has been created asynchronously. The first read of Child,
 * activation, apply or GetWpfControlAsync call starts one shared joinable task. That task builds
 * the control through CreateWpfControlAsync, switches to the main thread, wraps the control in a
 * scroll viewer and swaps it into the panel. Activation and apply wait for the task before calling
 * their overridable async hooks, while settings load and save do nothing.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Abstractions.View
{
    [ComVisible(true)]
    [Guid("B36C9E78-B5EA-4E4E-9680-3A9D731C8524")]
    [ThreadAffine]
    public partial class WpfBasedOptionsPage : UIElementDialogPage
    {
        private readonly DockPanel _mainPanel = new DockPanel();
        private readonly object _syncObject = new object();
        /// <summary>
        /// Assigned at most once, under _syncObject, so every caller awaits the same control.
        /// </summary>
        private JoinableTask<UserControl> _getWpfControlTask;

        protected WpfBasedOptionsPage()
        {
            this._mainPanel.Children.Add(new TextBlock(new Run("Loading...")));
        }

        protected sealed override System.Windows.UIElement Child
        {
            get
            {
                EnsureInitializing();

                return this._mainPanel;
            }
        }

        private void EnsureInitializing()
        {
            lock (this._syncObject)
            {
                if (this._getWpfControlTask == null)
                {
                    // RunAsync on the JoinableTaskFactory lets main-thread callers that wait on
                    // this task join it rather than deadlock.
                    this._getWpfControlTask =
                        ThreadHelper.JoinableTaskFactory.RunAsync<UserControl>(this.LoadWpfControlAsync);
                }
            }
        }

        private JoinableTask EnsureInitializedAsync()
        {
            this.EnsureInitializing();
            return this._getWpfControlTask;
        }

        public async ValueTask<T> GetWpfControlAsync<T>()
            where T : UserControl
        {
            this.EnsureInitializing();
            // Throws InvalidCastException if the created control is not a T.
            return (T) await this._getWpfControlTask;
        }

        private async Task<UserControl> LoadWpfControlAsync()
        {
            var control = await this.CreateWpfControlAsync();

            // CreateWpfControlAsync may resume on a background thread, but the control and panel
            // must be touched on the main thread.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            control.Loaded += this.OnControlLoaded;

            // Disabling horizontal scrolling makes the control follow the page width, so only
            // vertical overflow scrolls.
            var scrollViewer = new ScrollViewer()
                             {
                                 HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                                 VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                 Content = control
                             };

            // Removes the placeholder TextBlock added in the constructor.
            this._mainPanel.Children.Clear();
            this._mainPanel.Children.Add(scrollViewer);
            return control;
        }

        private async void OnControlLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            await this.OnLoadedAsync();
        }

        protected virtual Task OnLoadedAsync()
        {
            return Task.CompletedTask;
        }

        protected virtual Task<UserControl> CreateWpfControlAsync()
        {
            return Task.FromResult(new UserControl());
        }

        public sealed override void LoadSettingsFromStorage()
        {
        }

        public sealed override void SaveSettingsToStorage()
        {
        }

        /// <summary>
        /// base.OnActivate runs before the first await, so the dialog sees its effect on e at once,
        /// and the hook runs only once the control exists.
        /// </summary>
        protected sealed override async void OnActivate(System.ComponentModel.CancelEventArgs e)
        {
            base.OnActivate(e);

            await this.EnsureInitializedAsync();
            await this.OnActivateAsync();
        }

        protected virtual Task OnActivateAsync()
        {
            return Task.CompletedTask;
        }

        protected virtual Task OnApplyAsync()
        {
            return Task.CompletedTask;
        }

        protected sealed override async void OnApply(Microsoft.VisualStudio.Shell.DialogPage.PageApplyEventArgs e)
        {
            base.OnApply(e);

            await this.EnsureInitializedAsync();
            await this.OnApplyAsync();
        }
    }
}
