/*
 * Shows a Visual Studio info bar while Metalama reports that compile-time code is being edited,
 * and hides it when editing stops. Each connected editing-status service drives the bar through
 * its IsEditingChanged event. Clicking the "Resume the analysis" link tells every connected
 * service that editing is completed, closes the bar and raises EditingCompleted. During
 * initialization it also watches for compiler service providers being registered and tells each
 * one's editing-status service that a user interface is attached.
 */
using Metalama.Framework.DesignTime.Contracts.EntryPoint;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;

namespace PostSharp.VisualStudio.Metalama.InfoBars
{
    [AutoExportService( typeof(IAsyncAutoStartService), typeof(EditingInfoBarService) ), Shared]
    internal class EditingInfoBarService : CompilerSourcedInfoBarService<ICompileTimeEditingStatusService>
    {
        protected override void OnUnderlyingServiceConnected( ICompileTimeEditingStatusService service )
        {
            // Each connected service gets its own handler, so any of them can open or close the
            // shared bar.
            service.IsEditingChanged += this.OnIsEditingChanged;
        }

        protected override IVsInfoBar CreateInfoBarModel()
            => new InfoBarModel(
                new IVsInfoBarTextSpan[]
                {
                    new InfoBarTextSpan( "Metalama paused the analysis while compile-time code is being edited. " ),
                    new InfoBarHyperlink( "Resume the analysis", null )
                },
                KnownMonikers.StatusInformation,
                isCloseButtonVisible: true );

        private void OnIsEditingChanged( bool value )
        {
            // A false value means editing stopped, so the bar is closed; true opens it.
            if ( !value )
            {
                this.CloseInfoBarAsync();
            }
            else
            {
                this.OpenInfoBarAsync( false );
            }
        }

        public override void OnActionItemClicked( object context )
        {
            // Every connected service is notified, not only the one that opened the bar; the
            // returned tasks are not awaited.
            foreach ( var service in this.UnderlyingServices )
            {
                service.OnEditingCompletedAsync( CancellationToken.None );
            }

            this.CloseInfoBarAsync();

            this.EditingCompleted?.Invoke();
        }

        public event Action? EditingCompleted;

        protected override Task InitializeAsync( CancellationToken cancellationToken )
        {
            // The callback runs for compiler service providers as they register.
            MetalamaServiceProvider.ConsumerEntryPoint.ObserveOnServiceProviderRegistered( this.OnCompilerServiceProviderRegistered );

            return base.InitializeAsync( cancellationToken );
        }

        private void OnCompilerServiceProviderRegistered( ICompilerServiceProvider serviceprovider )
        {
            ((ICompileTimeEditingStatusService?) serviceprovider.GetService( typeof( ICompileTimeEditingStatusService ) ))?.OnUserInterfaceAttachedAsync( new CancellationToken() );
        }
    }
}
