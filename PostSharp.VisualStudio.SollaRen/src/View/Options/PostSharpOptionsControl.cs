/*
 * A WPF options page that waits for its imported services to initialize asynchronously, then
 * builds three option view models and uses them to load and apply settings. The constructor
 * disables the control and schedules OnInitialized on the construction-time synchronization
 * context. OnInitialized creates the view models, binds DataContext to the control, re-enables it
 * and loads the current values. OnApply and OnLoaded both check IsEnabled, so they do nothing
 * before initialization.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Options;
using PostSharp.VisualStudio.Abstractions.Utils;
using PostSharp.VisualStudio.SollaRen.View.Options.CodeActions;

namespace PostSharp.VisualStudio.SollaRen.View.Options
{
    [NotifyPropertyChanged]
    [ThreadAffine]
    public partial class PostSharpOptionsControl
    {
        /// <summary>
        /// The constructor waits on WhenInitializedAsync before OnInitialized reads any of these
        /// imported properties.
        /// </summary>
        [ThreadAffine]
        private class ImportedServices : AsyncInitializedObject
        {
            [Import]
            public IOptionsService OptionsService { get; private set; }

            [Import]
            public IDebuggerOptions DebuggerOptions { get; private set; }

            [Import]
            public IEditorOptions EditorOptions { get; private set; }

            [Import]
            public IAdvancedOptions AdvancedOptions { get; private set; }
        }

        private readonly ImportedServices _services;
        private DebuggingOptionsViewModel _debugging;
        private CodeEditorOptionsViewModel _codeEditor;
        private AdvancedOptionsViewModel _advanced;

        [Child]
        public DebuggingOptionsViewModel Debugging
        {
            get { return _debugging; }
            private set { _debugging = value; }
        }

        [Child]
        public CodeEditorOptionsViewModel CodeEditor
        {
            get { return _codeEditor; }
            private set { _codeEditor = value; }
        }

        [Child]
        public AdvancedOptionsViewModel Advanced
        {
            get { return _advanced; }
            private set { _advanced = value; }
        }

        /// <summary>
        /// This runs as a continuation of WhenInitializedAsync even if that task faulted or was
        /// cancelled, because ContinueWith gets no continuation options and obj is never inspected.
        /// </summary>
        private void OnInitialized(Task obj)
        {
            this.Debugging = new DebuggingOptionsViewModel(this._services.DebuggerOptions);
            this.CodeEditor = new CodeEditorOptionsViewModel(this._services.EditorOptions);
            this.Advanced = new AdvancedOptionsViewModel(this._services.AdvancedOptions);
            // Binding to the control itself lets the XAML reach the Debugging, CodeEditor and
            // Advanced properties.
            this.DataContext = this;

            // Enabling must come before OnLoaded, or its IsEnabled guard would skip loading.
            this.IsEnabled = true;

            this.OnLoaded();
        }

        public void OnApply()
        {
            // Before OnInitialized the view model fields are still null, so this guard keeps the
            // Apply calls from failing.
            if (this.IsEnabled)
            {
                this.Debugging.Apply();
                this.CodeEditor.Apply();
                this.Advanced.Apply();
                // Code action checkbox changes are applied last, after the three view models.
                this.codeActions.ApplyCheckboxChanges();
            }
        }

        internal void OnLoaded()
        {
            if (this.IsEnabled)
            {
                this.Debugging.LoadProperties();
                this.CodeEditor.LoadProperties();
                this.Advanced.LoadProperties();
            }
        }

        private void OnDisplayCopyrightNoticesCheckBoxChecked(object sender, RoutedEventArgs e)
        {
            // IsChecked is nullable for three-state boxes, and a null value counts as false.
            Sdk.User.UserSettings.DisplayCopyrightNotices = ((CheckBox)sender).IsChecked.GetValueOrDefault();
        }

        private void OnResetAllOptionsClicked(object sender, RoutedEventArgs e)
        {
            this._services.OptionsService.ResetAll();
            // The warning asks for a restart right after resetting the options.
            VsMessageBox.ShowWarning("Please restart Visual Studio.", "Reset options");
        }

        public PostSharpOptionsControl()
        {
            this._services = new ImportedServices();

            // InitializeComponent runs before the design-mode check, so the designer still renders
            // the layout.
            this.InitializeComponent();

            if (DesignerProperties.GetIsInDesignMode(this))
            {
                return;
            }

            // The continuation runs on the synchronization context current at construction, so the
            // view models and DataContext are set from that context, matching the thread affinity
            // of this control.
            this._services.WhenInitializedAsync(Settings.ApplicationClosingCancellation.Token)
                .ContinueWith(this.OnInitialized, TaskScheduler.FromCurrentSynchronizationContext());

            // The continuation is queued on the synchronization context, so this line runs first
            // and the control stays disabled until OnInitialized enables it.
            this.IsEnabled = false;
        }
    }
}
