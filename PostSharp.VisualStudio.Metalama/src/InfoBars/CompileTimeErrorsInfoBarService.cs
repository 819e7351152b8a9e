/*
 * Shows a Visual Studio info bar while any connected compile-time error service reports errors,
 * and closes it when none remain or an edit completes. Each service's change event re-checks the
 * errors of all connected services and opens or closes the bar. The model builder groups those
 * errors by file and links up to five files, each link carrying its file's earliest-line
 * diagnostic. Clicking a link activates the main window, opens that file and moves the caret to
 * that line.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;
using Metalama.Framework.DesignTime.Contracts.Diagnostics;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;

namespace PostSharp.VisualStudio.Metalama.InfoBars
{
    [AutoExportService( typeof(IAsyncAutoStartService) ), Shared]
    internal class CompileTimeErrorsInfoBarService : CompilerSourcedInfoBarService<ICompileTimeErrorStatusService>
    {
        [Import]
        private DTE? Dte { get; set; }

        [Import]
        private EditingInfoBarService? EditingInfoBarService { get; set; }

        protected override async Task InitializeAsync( CancellationToken cancellationToken )
        {
            await base.InitializeAsync( cancellationToken );
            // Finishing an edit closes the bar even if errors remain; it reopens on the next
            // error-change event that still finds errors.
            this.EditingInfoBarService!.EditingCompleted += this.OnEditingCompleted;
        }

        private void OnEditingCompleted()
        {
            this.CloseInfoBarAsync();
        }

        protected override IVsInfoBar? CreateInfoBarModel()
        {
            // Files with the fewest errors come first, with ties broken by file name, so a file
            // with one error is listed before one with four.
            var groups =
                this.UnderlyingServices.SelectMany( x => x.CompileTimeErrors )
                    .GroupBy( x => x.FilePath )
                    .OrderBy( x => x.Count() )
                    .ThenBy( x => Path.GetFileName( x.Key ) )
                    .ToList();

            if ( groups.Count == 0 )
            {
                // No errors means no model at all.
                return null;
            }

            var texts = new List<IVsInfoBarTextSpan>()
            {
                new InfoBarTextSpan( "Metalama paused the analysis because there are errors in compile-time code" )
            };

            // Errors without a file path cannot be linked, so they are dropped here.
            var supportPackageGroups = groups.Where( x => !string.IsNullOrEmpty( x.Key ) ).ToList();

            if ( supportPackageGroups.Count > 0 )
            {
                texts.Add( new InfoBarTextSpan( " in " ) );

                foreach ( var (group, i) in supportPackageGroups.Take( 5 ).Select( ( x, i ) => (x, i) ) )
                {
                    if ( i > 0 )
                    {
                        // With three files the text reads "a, b and c"; with more than five, the
                        // five shown are all joined by commas, because the last index reached is
                        // 4.
                        texts.Add( new InfoBarTextSpan( i == supportPackageGroups.Count - 1 ? " and " : ", " ) );
                    }

                    // Navigate to the error line because the user probably wants to read the actual error.
                    texts.Add( new InfoBarHyperlink( Path.GetFileName( group.Key ), group.OrderBy( d => d.StartLine ).First() ) );
                }

                // The remainder is taken from the listed groups, so with 8 files the text reads " and 3
                // more files".
                if ( supportPackageGroups.Count > 5 )
                {
                    texts.Add( new InfoBarTextSpan( $" and {supportPackageGroups.Count - 5} more files" ) );
                }

                texts.Add( new InfoBarTextSpan( "." ) );
            }
            else
            {
                // Just inform the user that they should check the error list or build the solution.
                texts.Add( new InfoBarTextSpan( ". Check the error list or try to build the solution." ) );
            }

            return new InfoBarModel( texts, KnownMonikers.StatusError, isCloseButtonVisible: true );
        }

        protected override void OnUnderlyingServiceConnected( ICompileTimeErrorStatusService service )
        {
            service.CompileTimeErrorsChanged += this.OnCompileTimeErrorsChanged;
            // Runs once right away so errors that already exist when the service connects show
            // without waiting for a change.
            this.OnCompileTimeErrorsChanged();
        }

        private void OnCompileTimeErrorsChanged()
        {
            // Checks the union over every connected service, not just the one that raised the
            // event.
            if ( this.UnderlyingServices.SelectMany( s => s.CompileTimeErrors ).Any() )
            {
                this.OpenInfoBarAsync( true );
            }
            else
            {
                this.CloseInfoBarAsync();
            }
        }

        public override void OnActionItemClicked( object context )
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            // The context is the diagnostic attached to the clicked hyperlink in the model
            // builder.
            var diagnosticData = (IDiagnosticData) context;

            this.Dte!.MainWindow.Activate();

            // A missing file or null path opens nothing, but the main window has already been
            // activated.
            if ( File.Exists( diagnosticData.FilePath ) )
            {
                this.Dte!.ItemOperations.OpenFile( diagnosticData.FilePath! );

                if ( this.Dte!.ActiveDocument.Selection is TextSelection selection )
                {
                    selection.GotoLine( diagnosticData.StartLine + 1 );
                }
            }
        }
    }
}
