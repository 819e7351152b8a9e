/*
 * Shows the PostSharp build settings of a project configuration as a Windows Forms property page,
 * where each combo box and text box is bound to one project-file property. Two inputs must both
 * arrive before anything is revealed: the theme service, whose continuation applies the theme and
 * sets _isInitialized, and the property store passed to LoadPropertiesAsync. Both paths end in
 * PrepareViewAsync, which does nothing without a store that has a project. The load path also
 * skips it until theming is done, so the later of the two prepares the view. PrepareViewAsync then
 * reads the import flag and makes either the settings panel or the not-enabled panel visible.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using PostSharp.Settings;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.View;
using PostSharp.VisualStudio.Abstractions.View.PropertyPages;

namespace PostSharp.VisualStudio.SollaRen.View.PropertyPages
{
    /// <summary>
    /// Property page for the PostSharp project settings of the selected configuration; it shows the
    /// editors only when PostSharp is imported into the project.
    /// </summary>
    internal class MainPropertyPane : PropertyPane
    {
        public const string PaneName = "PostSharp";
        /// <summary>
        /// Combo items use "Text|Value" pairs; for this property "Yes" stores False and "No" stores
        /// True, because the property skips processing.
        /// </summary>
        private static readonly ProjectProperty _skipPostSharpProperty = new ProjectProperty( "SkipPostSharp", ProjectPropertyStorage.ProjectFile );
        /// <summary>
        /// Like the other editor properties here, each is handed to exactly one control in
        /// InitializeComponent. A "Default|" item has nothing after the separator, so under the
        /// "Text|Value" scheme it carries an empty value.
        /// </summary>
        private static readonly ProjectProperty _architectureValidationProperty = new ProjectProperty( "PostSharpConstraintVerificationEnabled", ProjectPropertyStorage.ProjectFile );
        private static readonly ProjectProperty _hostProperty = new ProjectProperty( "PostSharpHost", ProjectPropertyStorage.ProjectFile );
        private static readonly ProjectProperty _targetProcessorProperty = new ProjectProperty( "PostSharpTargetProcessor", ProjectPropertyStorage.ProjectFile );
        private static readonly ProjectProperty _optimizationModeProperty = new ProjectProperty( "PostSharpOptimizationMode", ProjectPropertyStorage.ProjectFile );
        /// <summary>
        /// This property is only read here to choose which panel to show, never bound to an editor.
        /// </summary>
        private static readonly ProjectProperty _postsharpImportedProperty = new ProjectProperty( "PostSharpImported", ProjectPropertyStorage.ProjectFile, true );
        private static readonly ProjectProperty _propertiesProperty = new ProjectProperty( "PostSharpProperties", ProjectPropertyStorage.ProjectFile );
        private static readonly ProjectProperty _searchPathProperty = new ProjectProperty( "PostSharpSearchPath", ProjectPropertyStorage.ProjectFile );
        private static readonly ProjectProperty _disabledMessagesProperty = new ProjectProperty( "PostSharpDisabledMessages", ProjectPropertyStorage.ProjectFile );
        private static readonly ProjectProperty _escalatedMessagesProperty = new ProjectProperty( "PostSharpEscalatedMessages", ProjectPropertyStorage.ProjectFile );
        private static readonly ProjectProperty _runtimeVerificationProperty = new ProjectProperty( "PostSharpRuntimeVerificationEnabled", ProjectPropertyStorage.ProjectFile );

        private ProjectPropertyComboBox _enableComboBox;
        private Label _postsharpEnabledLabel;
        private GroupBox _groupBox1;
        private ProjectPropertyComboBox _architectureValidationEnabledComboBox;
        private Label _architectureValidationLabel;
        private GroupBox _advancedGroupBox;
        private ProjectPropertyComboBox _hostComboBox;
        private ProjectPropertyComboBox _processorArchitectureComboBox;
        private Label _label6;
        private Label _label5;
        private ProjectPropertyComboBox _optimizationComboBox;
        private Label _label7;
        private Panel _installedPanel;
        private Label _postsharpAbsentLabel;
        private Label _label8;
        private Label _label2;
        private ProjectPropertyTextBox _propertiesTextBox;
        private ProjectPropertyTextBox _searchPathTextBox;
        private ProjectPropertyTextBox _escalatedMessagesTextBox;
        private Label _label10;
        private ProjectPropertyTextBox _disabledMessagesTextBox;
        private Label _label9;
        /// <summary>
        /// Awaited in two steps: WhenAvailableAsync signals that the service is ready, and
        /// GetValueAsync later yields it.
        /// </summary>
        [Import]
        private AsyncRef<IThemeService> ThemeService { get; set; }
        private Panel _notInstalledPanel;
        private Label _label4;
        private Label _label1;
        private ProjectPropertyComboBox _runtimeVerificationEnabledComboBox;
        private Label _runtimeVerificationLabel;
        /// <summary>
        /// Null until the first LoadPropertiesAsync call. Each later call replaces it, and
        /// PrepareViewAsync always reads the current store.
        /// </summary>
        private IPropertyStorage _propertyStore;
        /// <summary>
        /// Set on the captured UI context after the theming attempt. LoadPropertiesAsync checks it
        /// to decide whether it may prepare the view itself.
        /// </summary>
        private bool _isInitialized;

        /// <summary>
        /// Applies the theme, then marks the pane ready and builds the view. A disposed object
        /// during theming is only traced, so the view is still prepared even if theming failed.
        /// </summary>
        /// <summary>
        /// Builds the controls, then prepares the view once the theme service is there.
        /// </summary>
        public MainPropertyPane()
        {
            // Must come before the theme wait, because that continuation ends in PrepareViewAsync,
            // which toggles panels created here.
            this.InitializeComponent();
            // The task is discarded. TaskScheduler.FromCurrentSynchronizationContext captures the
            // constructing thread's context, so the constructor has to run on the UI thread for
            // the continuation to touch controls. With default continuation options, the
            // continuation runs whatever state the wait ends in.
            _ = this.ThemeService.WhenAvailableAsync( ApplicationClosingCancellation.Token )
                .ContinueWith( this.OnThemeServiceInitializedAsync, TaskScheduler.FromCurrentSynchronizationContext() );
        }

        private async Task OnThemeServiceInitializedAsync( Task obj )
        {
            try
            {
                var themeService = await this.ThemeService.GetValueAsync( ApplicationClosingCancellation.Token );
                await themeService.ApplyThemeAsync( this, cancellationToken: ApplicationClosingCancellation.Token );
            }
            catch ( ObjectDisposedException e )
            {
                // Only this exception type is handled here; any other type leaves the method
                // before _isInitialized is set.
                Trace.TraceWarning( $"Exception while initializing main property pane: {e}" );
            }

            // Set only after theming so that LoadPropertiesAsync does not show the view before the
            // theme is in place; if properties arrived earlier, the call below covers them.
            _isInitialized = true;
            await this.PrepareViewAsync();
        }



        /// <summary>
        /// Lays out the page: _installedPanel holds the enable combo, the four text boxes and both
        /// group boxes, and _notInstalledPanel holds the notice label. Both panels start hidden, so
        /// nothing shows until PrepareViewAsync picks one. Layout is suspended while children are
        /// added and resumed once at the end.
        /// </summary>
        private void InitializeComponent()
        {
            this._postsharpEnabledLabel = new System.Windows.Forms.Label();
            this._groupBox1 = new System.Windows.Forms.GroupBox();
            this._runtimeVerificationEnabledComboBox = new PostSharp.VisualStudio.Abstractions.View.PropertyPages.ProjectPropertyComboBox();
            this._runtimeVerificationLabel = new System.Windows.Forms.Label();
            this._architectureValidationEnabledComboBox = new PostSharp.VisualStudio.Abstractions.View.PropertyPages.ProjectPropertyComboBox();
            this._architectureValidationLabel = new System.Windows.Forms.Label();
            this._enableComboBox = new PostSharp.VisualStudio.Abstractions.View.PropertyPages.ProjectPropertyComboBox();
            this._advancedGroupBox = new System.Windows.Forms.GroupBox();
            this._optimizationComboBox = new PostSharp.VisualStudio.Abstractions.View.PropertyPages.ProjectPropertyComboBox();
            this._label7 = new System.Windows.Forms.Label();
            this._hostComboBox = new PostSharp.VisualStudio.Abstractions.View.PropertyPages.ProjectPropertyComboBox();
            this._processorArchitectureComboBox = new PostSharp.VisualStudio.Abstractions.View.PropertyPages.ProjectPropertyComboBox();
            this._label6 = new System.Windows.Forms.Label();
            this._label5 = new System.Windows.Forms.Label();
            this._installedPanel = new System.Windows.Forms.Panel();
            this._label4 = new System.Windows.Forms.Label();
            this._escalatedMessagesTextBox = new PostSharp.VisualStudio.Abstractions.View.PropertyPages.ProjectPropertyTextBox();
            this._label10 = new System.Windows.Forms.Label();
            this._disabledMessagesTextBox = new PostSharp.VisualStudio.Abstractions.View.PropertyPages.ProjectPropertyTextBox();
            this._label9 = new System.Windows.Forms.Label();
            this._propertiesTextBox = new PostSharp.VisualStudio.Abstractions.View.PropertyPages.ProjectPropertyTextBox();
            this._searchPathTextBox = new PostSharp.VisualStudio.Abstractions.View.PropertyPages.ProjectPropertyTextBox();
            this._label8 = new System.Windows.Forms.Label();
            this._label2 = new System.Windows.Forms.Label();
            this._postsharpAbsentLabel = new System.Windows.Forms.Label();
            this._notInstalledPanel = new System.Windows.Forms.Panel();
            this._label1 = new System.Windows.Forms.Label();
            this._groupBox1.SuspendLayout();
            this._advancedGroupBox.SuspendLayout();
            this._installedPanel.SuspendLayout();
            this._notInstalledPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // _postsharpEnabledLabel
            // 
            this._postsharpEnabledLabel.Location = new System.Drawing.Point( 17, 10 );
            this._postsharpEnabledLabel.Name = "_postsharpEnabledLabel";
            this._postsharpEnabledLabel.Size = new System.Drawing.Size( 541, 29 );
            this._postsharpEnabledLabel.TabIndex = 2;
            this._postsharpEnabledLabel.Text = "PostSharp is enabled automatically if your project directly or indirectly referenc" +
    "es PostSharp.dll. You can manually disable PostSharp if the current project does" +
    " not need to be processed.";
            this._postsharpEnabledLabel.Visible = false;
            // 
            // _groupBox1
            // 
            this._groupBox1.Controls.Add( this._runtimeVerificationEnabledComboBox );
            this._groupBox1.Controls.Add( this._runtimeVerificationLabel );
            this._groupBox1.Controls.Add( this._architectureValidationEnabledComboBox );
            this._groupBox1.Controls.Add( this._architectureValidationLabel );
            this._groupBox1.Location = new System.Drawing.Point( 8, 294 );
            this._groupBox1.Name = "_groupBox1";
            this._groupBox1.Size = new System.Drawing.Size( 533, 88 );
            this._groupBox1.TabIndex = 3;
            this._groupBox1.TabStop = false;
            this._groupBox1.Text = "Optional Features";
            // 
            // _runtimeVerificationEnabledComboBox
            // 
            this._runtimeVerificationEnabledComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._runtimeVerificationEnabledComboBox.FormattingEnabled = true;
            this._runtimeVerificationEnabledComboBox.Items.AddRange( new object[] {
            "Default|",
            "Disabled|False",
            "Enabled|True"} );
            this._runtimeVerificationEnabledComboBox.Location = new System.Drawing.Point( 133, 50 );
            this._runtimeVerificationEnabledComboBox.Name = "_runtimeVerificationEnabledComboBox";
            this._runtimeVerificationEnabledComboBox.ProjectProperty = _runtimeVerificationProperty;
            this._runtimeVerificationEnabledComboBox.Size = new System.Drawing.Size( 116, 21 );
            this._runtimeVerificationEnabledComboBox.TabIndex = 5;
            // 
            // _runtimeVerificationLabel
            // 
            this._runtimeVerificationLabel.AutoSize = true;
            this._runtimeVerificationLabel.Location = new System.Drawing.Point( 13, 53 );
            this._runtimeVerificationLabel.Name = "_runtimeVerificationLabel";
            this._runtimeVerificationLabel.Size = new System.Drawing.Size( 101, 13 );
            this._runtimeVerificationLabel.TabIndex = 4;
            this._runtimeVerificationLabel.Text = "Runtime Verification";
            // 
            // _architectureValidationEnabledComboBox
            // 
            this._architectureValidationEnabledComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._architectureValidationEnabledComboBox.FormattingEnabled = true;
            this._architectureValidationEnabledComboBox.Items.AddRange( new object[] {
            "Default|",
            "Disabled|False",
            "Enabled|True"} );
            this._architectureValidationEnabledComboBox.Location = new System.Drawing.Point( 133, 19 );
            this._architectureValidationEnabledComboBox.Name = "_architectureValidationEnabledComboBox";
            this._architectureValidationEnabledComboBox.ProjectProperty = _architectureValidationProperty;
            this._architectureValidationEnabledComboBox.Size = new System.Drawing.Size( 116, 21 );
            this._architectureValidationEnabledComboBox.TabIndex = 3;
            // 
            // _architectureValidationLabel
            // 
            this._architectureValidationLabel.AutoSize = true;
            this._architectureValidationLabel.Location = new System.Drawing.Point( 13, 23 );
            this._architectureValidationLabel.Name = "_architectureValidationLabel";
            this._architectureValidationLabel.Size = new System.Drawing.Size( 113, 13 );
            this._architectureValidationLabel.TabIndex = 1;
            this._architectureValidationLabel.Text = "Architecture Validation";
            // 
            // _enableComboBox
            // 
            this._enableComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._enableComboBox.FormattingEnabled = true;
            this._enableComboBox.Items.AddRange( new object[] {
            "Default (Yes)|",
            "Yes|False",
            "No|True"} );
            this._enableComboBox.Location = new System.Drawing.Point( 217, 6 );
            this._enableComboBox.Name = "_enableComboBox";
            this._enableComboBox.ProjectProperty = _skipPostSharpProperty;
            this._enableComboBox.Size = new System.Drawing.Size( 86, 21 );
            this._enableComboBox.TabIndex = 1;
            // 
            // _advancedGroupBox
            // 
            this._advancedGroupBox.Controls.Add( this._optimizationComboBox );
            this._advancedGroupBox.Controls.Add( this._label7 );
            this._advancedGroupBox.Controls.Add( this._hostComboBox );
            this._advancedGroupBox.Controls.Add( this._processorArchitectureComboBox );
            this._advancedGroupBox.Controls.Add( this._label6 );
            this._advancedGroupBox.Controls.Add( this._label5 );
            this._advancedGroupBox.Location = new System.Drawing.Point( 8, 390 );
            this._advancedGroupBox.Name = "_advancedGroupBox";
            this._advancedGroupBox.Size = new System.Drawing.Size( 533, 88 );
            this._advancedGroupBox.TabIndex = 4;
            this._advancedGroupBox.TabStop = false;
            this._advancedGroupBox.Text = "Advanced";
            // 
            // _optimizationComboBox
            // 
            this._optimizationComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._optimizationComboBox.FormattingEnabled = true;
            this._optimizationComboBox.Items.AddRange( new object[] {
            "Default|",
            "Build Time|OptimizeForBuildTime",
            "Size|OptimizeForSize"} );
            this._optimizationComboBox.Location = new System.Drawing.Point( 406, 47 );
            this._optimizationComboBox.Name = "_optimizationComboBox";
            this._optimizationComboBox.ProjectProperty = _optimizationModeProperty;
            this._optimizationComboBox.Size = new System.Drawing.Size( 116, 21 );
            this._optimizationComboBox.TabIndex = 7;
            // 
            // _label7
            // 
            this._label7.AutoSize = true;
            this._label7.Location = new System.Drawing.Point( 289, 51 );
            this._label7.Name = "_label7";
            this._label7.Size = new System.Drawing.Size( 93, 13 );
            this._label7.TabIndex = 6;
            this._label7.Text = "Optimization mode";
            // 
            // _hostComboBox
            // 
            this._hostComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._hostComboBox.FormattingEnabled = true;
            this._hostComboBox.Items.AddRange( new object[] {
            "Default|",
            "Server|PipeServer",
            "Native",
            "Managed"} );
            this._hostComboBox.Location = new System.Drawing.Point( 406, 16 );
            this._hostComboBox.Name = "_hostComboBox";
            this._hostComboBox.ProjectProperty = _hostProperty;
            this._hostComboBox.Size = new System.Drawing.Size( 116, 21 );
            this._hostComboBox.TabIndex = 5;
            // 
            // _processorArchitectureComboBox
            // 
            this._processorArchitectureComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._processorArchitectureComboBox.FormattingEnabled = true;
            this._processorArchitectureComboBox.Items.AddRange( new object[] {
            "Default|",
            "x86",
            "x64"} );
            this._processorArchitectureComboBox.Location = new System.Drawing.Point( 133, 47 );
            this._processorArchitectureComboBox.Name = "_processorArchitectureComboBox";
            this._processorArchitectureComboBox.ProjectProperty = _targetProcessorProperty;
            this._processorArchitectureComboBox.Size = new System.Drawing.Size( 116, 21 );
            this._processorArchitectureComboBox.TabIndex = 4;
            // 
            // _label6
            // 
            this._label6.AutoSize = true;
            this._label6.Location = new System.Drawing.Point( 289, 20 );
            this._label6.Name = "_label6";
            this._label6.Size = new System.Drawing.Size( 55, 13 );
            this._label6.TabIndex = 2;
            this._label6.Text = "Build Host";
            // 
            // _label5
            // 
            this._label5.AutoSize = true;
            this._label5.Location = new System.Drawing.Point( 10, 51 );
            this._label5.Name = "_label5";
            this._label5.Size = new System.Drawing.Size( 114, 13 );
            this._label5.TabIndex = 1;
            this._label5.Text = "Processor Architecture";
            // 
            // _installedPanel
            // 
            this._installedPanel.Controls.Add( this._label4 );
            this._installedPanel.Controls.Add( this._escalatedMessagesTextBox );
            this._installedPanel.Controls.Add( this._label10 );
            this._installedPanel.Controls.Add( this._disabledMessagesTextBox );
            this._installedPanel.Controls.Add( this._label9 );
            this._installedPanel.Controls.Add( this._propertiesTextBox );
            this._installedPanel.Controls.Add( this._searchPathTextBox );
            this._installedPanel.Controls.Add( this._label8 );
            this._installedPanel.Controls.Add( this._label2 );
            this._installedPanel.Controls.Add( this._advancedGroupBox );
            this._installedPanel.Controls.Add( this._groupBox1 );
            this._installedPanel.Controls.Add( this._enableComboBox );
            this._installedPanel.Location = new System.Drawing.Point( 0, 0 );
            this._installedPanel.Name = "_installedPanel";
            this._installedPanel.Size = new System.Drawing.Size( 555, 510 );
            this._installedPanel.TabIndex = 5;
            this._installedPanel.Visible = false;
            // 
            // _label4
            // 
            this._label4.AutoSize = true;
            this._label4.Location = new System.Drawing.Point( 15, 10 );
            this._label4.Name = "_label4";
            this._label4.Size = new System.Drawing.Size( 195, 13 );
            this._label4.TabIndex = 13;
            this._label4.Text = "Enable PostSharp for this configuration:";
            // 
            // _escalatedMessagesTextBox
            // 
            this._escalatedMessagesTextBox.Location = new System.Drawing.Point( 17, 266 );
            this._escalatedMessagesTextBox.Name = "_escalatedMessagesTextBox";
            this._escalatedMessagesTextBox.ProjectProperty = _escalatedMessagesProperty;
            this._escalatedMessagesTextBox.Size = new System.Drawing.Size( 523, 20 );
            this._escalatedMessagesTextBox.TabIndex = 12;
            // 
            // _label10
            // 
            this._label10.AutoSize = true;
            this._label10.Location = new System.Drawing.Point( 18, 250 );
            this._label10.Name = "_label10";
            this._label10.Size = new System.Drawing.Size( 377, 13 );
            this._label10.TabIndex = 11;
            this._label10.Text = "Treat warnings as errors (semicolon-separated list, \"*\" to escalate all warnings" +
    "):";
            // 
            // _disabledMessagesTextBox
            // 
            this._disabledMessagesTextBox.Location = new System.Drawing.Point( 17, 217 );
            this._disabledMessagesTextBox.Name = "_disabledMessagesTextBox";
            this._disabledMessagesTextBox.ProjectProperty = _disabledMessagesProperty;
            this._disabledMessagesTextBox.Size = new System.Drawing.Size( 523, 20 );
            this._disabledMessagesTextBox.TabIndex = 10;
            // 
            // _label9
            // 
            this._label9.AutoSize = true;
            this._label9.Location = new System.Drawing.Point( 18, 201 );
            this._label9.Name = "_label9";
            this._label9.Size = new System.Drawing.Size( 220, 13 );
            this._label9.TabIndex = 9;
            this._label9.Text = "Suppress warnings (semicolon-separated list):";
            // 
            // _propertiesTextBox
            // 
            this._propertiesTextBox.Location = new System.Drawing.Point( 17, 136 );
            this._propertiesTextBox.Multiline = true;
            this._propertiesTextBox.Name = "_propertiesTextBox";
            this._propertiesTextBox.ProjectProperty = _propertiesProperty;
            this._propertiesTextBox.Size = new System.Drawing.Size( 523, 51 );
            this._propertiesTextBox.TabIndex = 8;
            // 
            // _searchPathTextBox
            // 
            this._searchPathTextBox.Location = new System.Drawing.Point( 17, 53 );
            this._searchPathTextBox.Multiline = true;
            this._searchPathTextBox.Name = "_searchPathTextBox";
            this._searchPathTextBox.ProjectProperty = _searchPathProperty;
            this._searchPathTextBox.Size = new System.Drawing.Size( 523, 51 );
            this._searchPathTextBox.TabIndex = 7;
            // 
            // _label8
            // 
            this._label8.AutoSize = true;
            this._label8.Location = new System.Drawing.Point( 14, 120 );
            this._label8.Name = "_label8";
            this._label8.Size = new System.Drawing.Size( 442, 13 );
            this._label8.TabIndex = 6;
            this._label8.Text = "Additional properties (semicolon-separated list, for instance: Name1=Value1;Name2" +
    "=Value2):";
            // 
            // _label2
            // 
            this._label2.AutoSize = true;
            this._label2.Location = new System.Drawing.Point( 15, 37 );
            this._label2.Name = "_label2";
            this._label2.Size = new System.Drawing.Size( 346, 13 );
            this._label2.TabIndex = 5;
            this._label2.Text = "Additional search path for plugins and libraries (semicolon-separated list):";
            // 
            // _postsharpAbsentLabel
            // 
            this._postsharpAbsentLabel.Location = new System.Drawing.Point( 17, 10 );
            this._postsharpAbsentLabel.Name = "_postsharpAbsentLabel";
            this._postsharpAbsentLabel.Size = new System.Drawing.Size( 541, 44 );
            this._postsharpAbsentLabel.TabIndex = 6;
            // 
            // _notInstalledPanel
            // 
            this._notInstalledPanel.Controls.Add( this._label1 );
            this._notInstalledPanel.Location = new System.Drawing.Point( 0, 516 );
            this._notInstalledPanel.Name = "_notInstalledPanel";
            this._notInstalledPanel.Size = new System.Drawing.Size( 547, 100 );
            this._notInstalledPanel.TabIndex = 8;
            this._notInstalledPanel.Visible = false;
            // 
            // _label1
            // 
            this._label1.AutoSize = true;
            this._label1.Location = new System.Drawing.Point( 5, 19 );
            this._label1.Name = "_label1";
            this._label1.Size = new System.Drawing.Size( 197, 13 );
            this._label1.TabIndex = 8;
            this._label1.Text = "PostSharp is not enabled for this project.";
            // 
            // MainPropertyPane
            // 
            this.AutoScroll = true;
            this.Controls.Add( this._notInstalledPanel );
            this.Controls.Add( this._installedPanel );
            this.Controls.Add( this._postsharpAbsentLabel );
            this.Controls.Add( this._postsharpEnabledLabel );
            this.Name = "MainPropertyPane";
            this.Size = new System.Drawing.Size( 572, 722 );
            this._groupBox1.ResumeLayout( false );
            this._groupBox1.PerformLayout();
            this._advancedGroupBox.ResumeLayout( false );
            this._advancedGroupBox.PerformLayout();
            this._installedPanel.ResumeLayout( false );
            this._installedPanel.PerformLayout();
            this._notInstalledPanel.ResumeLayout( false );
            this._notInstalledPanel.PerformLayout();
            this.ResumeLayout( false );

        }

        /// <inheritdoc />
        public override async ValueTask LoadPropertiesAsync( IPropertyStorage propertyStore )
        {
            // The base call is awaited first, and the store is kept even when the view cannot be
            // prepared yet.
            await base.LoadPropertiesAsync( propertyStore );

            // Load the configuration properties.
            this._propertyStore = propertyStore;

            // Prepare the initial state of the view.
            if ( this._isInitialized )
            {
                // Before theme initialization finishes, the store is only remembered;
                // OnThemeServiceInitializedAsync prepares the view later with it.
                await this.PrepareViewAsync();
            }
        }

        /// <summary>
        /// Only sets visibility and position, so running it once from each path leaves the same
        /// result.
        /// </summary>
        private async ValueTask PrepareViewAsync()
        {
            // Properties may not be loaded yet or may have no project; the panels then keep their
            // hidden design-time state.
            if ( this._propertyStore?.Project == null )
            {
                return;
            }

            // Read afresh on every call, so loading another configuration's store re-evaluates
            // which panel shows.
            var isPostSharpImported = await this._propertyStore.GetPropertyAsync( _postsharpImportedProperty );

            // Only a case-insensitive "True" counts as imported; empty, missing or any other value
            // shows the not-enabled notice.
            if ( string.Equals( isPostSharpImported.Value, "True", StringComparison.OrdinalIgnoreCase ) )
            {
                this._installedPanel.Visible = true;
                this._notInstalledPanel.Visible = false;
            }
            else
            {
                this._installedPanel.Visible = false;
                this._notInstalledPanel.Visible = true;
                // The two panels sit at different design-time positions; moving the notice panel
                // to the installed panel's top keeps it at the head of the page instead of far
                // below.
                this._notInstalledPanel.Top = this._installedPanel.Top;
            }

        }
    }
}
