/*
 * Hosts a LearningHubControl as the content of a Visual Studio tool window. It reports a usage
 * metric when the pane initializes, and it keeps the window caption equal to the control's Title
 * through the TitleChanged event.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Abstractions;

namespace PostSharp.VisualStudio.Package.View.LearningHub
{
    [Guid( "B3C6C6E7-B766-4170-8311-66F189D6A94B" )]
    [ThreadAffine]
    public sealed class LearningHubToolWindow : ToolWindowPane, IVsWindowFrameNotify
    {
        [Reference]
        private LearningHubControl _control;

        protected override void Initialize()
        {
            SettingsServices.Instance.MetricsUtilities.ReportFeatureUsage( "LearningHubToolWindow" );

            base.Initialize();
        }

        protected override void Dispose( bool disposing )
        {
            base.Dispose( disposing );

            if ( disposing )
            {
                if ( _control != null )
                {
                    _control = null;
                }
            }
        }

        /// <summary>
        /// Passes null as the service provider to the base pane.
        /// </summary>
        public LearningHubToolWindow() : base( null )
        {
            this.BitmapResourceID = 308;
            this.BitmapIndex = 0;

            _control = new LearningHubControl();
            // Copies the current title first, because OnTitleChanged only runs on later changes.
            this.Caption = this._control.Title;
            _control.TitleChanged += this.OnTitleChanged;
            this.Content = _control;
        }

        private void OnTitleChanged()
        {
            this.Caption = _control.Title;
        }

        /// <summary>
        /// Each frame notification returns 0 (S_OK) and takes no action.
        /// </summary>
        int IVsWindowFrameNotify.OnShow( int fShow ) => 0;

        int IVsWindowFrameNotify.OnMove() => 0;

        int IVsWindowFrameNotify.OnSize() => 0;

        int IVsWindowFrameNotify.OnDockableChange( int fDockable ) => 0;
    }
}
