/*
 * Writes debugger diagnostic lines to a dedicated Visual Studio Output window pane, which is
 * looked up or created once the DebuggerLogEnabled option is on. After base initialization
 * completes, the class subscribes to option changes and checks for the pane, and every later
 * option change repeats that check. WriteLine drops messages until initialization has finished, a
 * pane has been obtained and the option is enabled. A cancellation source tied to the object's
 * lifetime is passed to the pane lookups and released on disposal.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Options;
using PostSharp.VisualStudio.Abstractions.View;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Package.View.ToolWindows
{
    /// <summary>
    /// Manages debugger diagnostics output in a dedicated Output window pane.
    /// </summary>
    [OwnExport( typeof(IDebuggerOutputWindow) )]
    internal class DebuggerOutputWindow : AsyncInitializedObject, IDebuggerOutputWindow, IAsyncInitializedService
    {
        /// <summary>
        /// A fixed GUID lets repeated checks find the existing pane through GetPane instead of
        /// creating another one.
        /// </summary>
        private static readonly Guid _debuggerPaneGuid = Guid.Parse("{A14ABBE5-E4C7-4BA8-9776-DFB438E9BBC3}");
        private static readonly string _debuggerPaneTitle = "PostSharp Debugger Diagnostics";
        
        [Import]
        private IAdvancedOptions? AdvancedOptions { get; set; }

        private IVsOutputWindow? _outputWindow;
        private IVsOutputWindowPane? _debuggerPane;
        /// <summary>
        /// Volatile because Dispose sets this to null while the option-change handler may still
        /// read it.
        /// </summary>
        private volatile CancellationTokenSource? _objectLifetimeCancellationTokenSource = new();

        protected override Task InitializeAsync(CancellationToken cancellationToken)
        {
            // Returns at once, and the subscription and pane lookup run as a continuation after
            // initialization, so WriteLine calls made before then are dropped.
            WhenInitializedAsync(cancellationToken).ContinueWith(_ => OnInitializedAsync(), TaskScheduler.Current);
            return Task.CompletedTask;
        }

        private async Task OnInitializedAsync()
        {
            AdvancedOptions!.Changed += OnAdvancedOptionsChanged;
            await EnsureDebuggerPaneAsync(_objectLifetimeCancellationTokenSource!.Token);
        }

        private async Task EnsureDebuggerPaneAsync(CancellationToken cancellationToken)
        {
            if (AdvancedOptions!.DebuggerLogEnabled)
            {
                var serviceProvider = await VsServiceProviderFactory.GetInitializedProviderAsync(cancellationToken);
                _outputWindow = (IVsOutputWindow?)await serviceProvider.AsyncServiceProvider.GetServiceAsync(typeof(SVsOutputWindow));

                if (_outputWindow != null)
                {
                    var paneGuid = _debuggerPaneGuid;

                    // GetPane returns a code other than S_OK when the pane does not exist yet, so
                    // the pane is then created and fetched again.
                    if (_outputWindow.GetPane(ref paneGuid, out _debuggerPane) != VSConstants.S_OK)
                    {
                        _outputWindow.CreatePane(ref paneGuid, _debuggerPaneTitle, fInitVisible: 1, fClearWithSolution: 1);
                        _outputWindow.GetPane(ref paneGuid, out _debuggerPane);
                    }
                }
            }
        }

        private void OnAdvancedOptionsChanged(object? sender, EventArgs e)
        {
            // The returned task is not awaited, and once disposal has cleared the source, a
            // default token is used instead.
            _ = EnsureDebuggerPaneAsync(_objectLifetimeCancellationTokenSource?.Token ?? default);
        }

        /// <summary>
        /// Writes a line to the debugger output pane.
        /// </summary>
        public void WriteLine(string format, params object[] args)
        {
            if (IsInitialized && _debuggerPane != null && AdvancedOptions!.DebuggerLogEnabled)
            {
                // With no arguments the format string is written verbatim, so braces in it are not
                // read as placeholders.
                var message = args.Length == 0 ? format : string.Format(format, args);
                _debuggerPane.OutputStringThreadSafe(message + Environment.NewLine);
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                _objectLifetimeCancellationTokenSource!.Dispose();
                // Clearing the reference sends the change handler to its default-token fallback
                // instead of a disposed source.
                _objectLifetimeCancellationTokenSource = null;
            }
        }
    }
}
