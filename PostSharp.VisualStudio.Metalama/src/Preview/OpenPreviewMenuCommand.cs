/*
 * Implements a Visual Studio menu command that shows the Metalama-transformed version of a C#
 * file. The command can be invoked from the menu, or through ExecuteAsync with a project and file
 * path. It resolves a Roslyn document, gets Metalama's compiler service provider for the project
 * and asks the preview service for a transformed syntax tree. It writes that tree, and the source
 * text when one exists, to temporary files, then opens either a diff of the two or only the output
 * file. Most failures come back as message arrays that ExecuteAsync logs and shows in an info bar.
 */
using EnvDTE;
using Metalama.Backstage.Diagnostics;
using Metalama.Backstage.Utilities;
using Metalama.Framework.DesignTime.Contracts.EntryPoint;
using Metalama.Framework.DesignTime.Contracts.Preview;
using Microsoft.CodeAnalysis;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Abstractions;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.Services;
using PostSharp.VisualStudio.Abstractions.Services.AspectFramework;
using PostSharp.VisualStudio.Abstractions.Services.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.View;
using PostSharp.VisualStudio.Metalama.Utilities;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Document = Microsoft.CodeAnalysis.Document;
using Project = Microsoft.CodeAnalysis.Project;

namespace PostSharp.VisualStudio.Metalama.Preview
{
    [Immutable]
    internal sealed class OpenPreviewMenuCommand : AsyncDynamicMenuCommandBase
    {
        /// <summary>
        /// Category identifier passed with each info bar this command shows.
        /// </summary>
        private static readonly Guid _infoBarCategory = new Guid( "6b42270a-ab7b-4110-9b45-2b8f5af742aa" );

        private readonly ILogger _logger;

        /// <summary>
        /// Nullable by type but assigned by the only constructor; its imported members are
        /// dereferenced with the null-forgiving operator throughout, so callers rely on them being
        /// populated.
        /// </summary>
        private readonly ImportedServices? _services;

        public OpenPreviewMenuCommand()
            : base( new System.ComponentModel.Design.CommandID( VSCommandTable.MetalamaPackageCommands.Guid, VSCommandTable.MetalamaPackageCommands.ShowTransformedDiffCommand ) )
        {
            // Logger taken from the backstage service provider and named after this class.
            this._logger = global::Metalama.Backstage.Extensibility.BackstageServiceFactory.ServiceProvider.GetLoggerFactory().GetLogger( nameof(OpenPreviewMenuCommand) );
            this._services = new ImportedServices();
        }

        /// <summary>
        /// Returns either a document with its syntax tree or error messages, never both; expected
        /// not-ready states give messages instead of exceptions.
        /// </summary>
        private async Task<(Document? Document, SyntaxTree? SyntaxTree, string[]? ErrorMessages)> TryGetActiveDocumentAsync( CancellationToken cancellationToken )
        {
            var workspaceTask = this._services!.WorkspaceProvider!.GetFinalWorkspaceAsync( cancellationToken );

            // Checked without awaiting so the command reports that Visual Studio is still
            // initializing rather than waiting for the workspace to load.
            if ( !workspaceTask.IsCompleted )
            {
                return (null, null, new[] { "The initialization of Visual Studio has not completed." });
            }

            var workspace = await workspaceTask;

            await this._services!.ActiveDocumentTracker!.WhenInitializedAsync( cancellationToken );
            // The switch to the main thread happens after the tracker is initialized and before
            // the active document is queried.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            var activeDocumentId = this._services!.ActiveDocumentTracker!.GetActiveDocument( workspace );

            if ( activeDocumentId == null )
            {
                return (null, null, new[] { "The current document is not a part of the current solution." });
            }

            var document = workspace.CurrentSolution.GetDocument( activeDocumentId );

            // A document that is missing from the solution or has no file path is reported as not
            // a C# file.
            if ( document == null || document.FilePath == null )
            {
                return (null, null, new[] { "The current document is not a C# file." });
            }

            // The tree may be null if the document does not support syntax trees; it is passed on
            // as is.
            var syntaxTree = await document.GetSyntaxTreeAsync( cancellationToken );

            return (document, syntaxTree, null);
        }

        /// <summary>
        /// The third element is false only when the cause is incomplete initialization (no
        /// references yet, or the provider task not yet finished), and true otherwise;
        /// ExecuteCoreAsync discards it.
        /// </summary>
        private async Task<(ICompilerServiceProvider? ServiceProvider, string[]? ErrorMessages, bool ServiceProviderStatus)> TryGetServiceProviderAsync(
            Project project,
            CancellationToken cancellationToken )
        {
            var compilation = await project.GetCompilationAsync( cancellationToken );

            if ( compilation == null )
            {
                return (null, new[] { "This document is not a part of the current solution." }, true);
            }

            // A compilation with no external references is treated as a project that has not
            // finished loading.
            if ( compilation.ExternalReferences.IsEmpty )
            {
                this._logger.Warning?.Log( "The compilation has no reference." );

                // The project may not been initialized yet.
                return (null, new[] { "The initialization of Visual Studio has not completed." }, false);
            }

            var serviceProviderTask = this._services!.MetalamaServiceProvider!.GetServiceProviderAsync( project, cancellationToken );

            // The same fail-fast pattern as for the workspace: an unfinished provider task is
            // reported, not awaited.
            if ( !serviceProviderTask.IsCompleted )
            {
                this._logger.Warning?.Log( "DesignTimeEntryPointConsumer.GetServiceProviderAsync has not completed." );

                // The project may not been initialized yet.
                return (null, new[] { "The initialization of Visual Studio Tools for Metalama has not completed." }, false);
            }

            var serviceProvider = await serviceProviderTask;

            // The provider task completed but produced nothing, which is reported with the same
            // initialization message.
            if ( serviceProvider == null )
            {
                return (null, new[] { "The initialization of Visual Studio Tools for Metalama has not completed." }, true);
            }

            return (serviceProvider, null, true);
        }

        /// <summary>
	    /// Implementation of <see cref="ExecuteAsync(Project?,string?,CancellationToken)"/>.
	    /// </summary>
	    /// <param name="project">If not <c>null</c>, opens the diff viwer for this project instead of the current document.</param>
        /// <param name="filePath">If not <c>null</c>, the path of the file that must be compared.</param>
        private async Task<(bool Succeeded, string[]? ErrorMessages)> ExecuteCoreAsync( Project? project, string? filePath,
            IProgress<ThreadedWaitDialogProgressData> progress, CancellationToken cancellationToken )
        {
            // Exclusive-or rejects mixed arguments: a project with a null path gives true ^ false,
            // so it throws, while both null or both set pass.
            if ( project != null ^ filePath != null )
            {
                throw new ArgumentException(
                    $"Either both project and fileName have to be null, or both have to be not null (project: {project?.ToString() ?? "null"}, filePath: {filePath ?? "null"})" );
            }

            string[]? errorMessages = null;
            Document? document;
            SyntaxTree? syntaxTree;

            // Both null means active-document mode; otherwise the document is looked up in the
            // given project.
            if ( project == null )
            {
                (document, syntaxTree, errorMessages) = await this.TryGetActiveDocumentAsync( cancellationToken );
            }
            else
            {
                // Matching is by exact FilePath string; when nothing matches, document and
                // syntaxTree stay null, which later selects the output-only display.
                document = project.Documents.FirstOrDefault( d => d.FilePath == filePath );
                syntaxTree = document == null ? null : await document.GetSyntaxTreeAsync( cancellationToken );
            }

            // Only active-document mode sets messages at this point.
            if ( errorMessages != null )
            {
                return (false, errorMessages);
            }

            (var serviceProvider, errorMessages, _) = await this.TryGetServiceProviderAsync( document?.Project ?? project!, cancellationToken );

            // The lookup above uses the document's project when a document was found, else the
            // given project; in active-document mode a document is always present here, because a
            // missing one returned messages earlier.
            if ( errorMessages != null )
            {
                return (false, errorMessages);
            }

            if ( serviceProvider == null )
            {
                return (false, new[] { "Visual Studio Tools for Metalama is not yet fully initialized." });
            }

            cancellationToken.ThrowIfCancellationRequested();

            // A null service is reported as a Metalama version that lacks the preview feature.
            var transformationPreviewService = serviceProvider.GetServiceSafe<ITransformationPreviewService>();

            if ( transformationPreviewService == null )
            {
                return (false, new[] { "The version of Metalama installed in the project does not support this feature." });
            }

            // Updates the text of the wait dialog that ExecuteAsync opened.
            progress.Report( new ThreadedWaitDialogProgressData( "Please wait while Metalama is transforming the file.", null, null, true ) );

            IPreviewTransformationResult previewResult;

            // A null path previews the resolved document; a given path previews a generated file,
            // which needs the newer service interface.
            if ( filePath == null )
            {
                previewResult = await transformationPreviewService.PreviewTransformationAsync( document!, cancellationToken );
            }
            else
            {
                if ( transformationPreviewService is not ITransformationPreviewService2 transformationPreviewService2 )
                {
                    // Unlike the other failures here, a missing second interface throws instead of
                    // returning a message.
                    throw new InvalidOperationException( "Metalama version mismatch regarding ITransformationPreviewService2." );
                }

                previewResult = await transformationPreviewService2.PreviewGeneratedFileAsync( project!, filePath, cancellationToken );
            }

            // The service's own messages are returned; they may be null, which ExecuteAsync
            // reports as an unknown error.
            if ( !previewResult.IsSuccessful || previewResult.TransformedSyntaxTree == null )
            {
                return (false, previewResult.ErrorMessages);
            }

            var transformedDocumentText = await previewResult.TransformedSyntaxTree.GetTextAsync( cancellationToken );

            var transformedDocumentDirectory = Path.Combine(
                MetalamaPathUtilities.GetTempPath(),
                "Metalama",
                "Preview" );

            // Creating an existing directory does nothing, so repeated runs reuse the same folder.
            Directory.CreateDirectory( transformedDocumentDirectory );

            // A new GUID keeps repeated previews from overwriting each other, e.g. "Foo.cs" gives
            // "Foo-<guid>-output.cs" and "Foo-<guid>-input.cs".
            var temporaryFileName = Path.GetFileNameWithoutExtension( document?.FilePath ?? filePath! ) + "-" + Guid.NewGuid();
            var transformedDocumentPath = Path.Combine( transformedDocumentDirectory, temporaryFileName + "-output.cs" );

            // Uses the source tree's encoding when known, else UTF-8, so both sides of the diff
            // share an encoding.
            File.WriteAllText( transformedDocumentPath, transformedDocumentText.ToString(), syntaxTree?.Encoding ?? UTF8Encoding.UTF8 );

            // The source file is not available for generated files.

            if ( syntaxTree != null )
            {
                // The input side is written from the syntax tree text rather than copied from
                // disk, so it is the same text the preview service received.
                var sourceDocumentText = await syntaxTree.GetTextAsync( cancellationToken );
                var sourcePath = Path.Combine( transformedDocumentDirectory, temporaryFileName + "-input.cs" );

                File.WriteAllText( sourcePath, sourceDocumentText.ToString(), syntaxTree.Encoding ?? UTF8Encoding.UTF8 );

                progress.Report( new ThreadedWaitDialogProgressData( "Please wait while Metalama is opening the diff window.", null, null, true ) );
                this.DiffFilesUsingDefaultTool( sourcePath, transformedDocumentPath );
            }
            else
            {
                // Without a source side, only the output is opened, as a provisional document tab.
                using ( new NewDocumentStateScope( __VSNEWDOCUMENTSTATE.NDS_Provisional, VSConstants.NewDocumentStateReason.SolutionExplorer ) )
                {
                    this._services!.DTE.ItemOperations.OpenFile( transformedDocumentPath );
                }
            }

            // We want to return errors on an unsuccessful operation only.

            return (true, previewResult.ErrorMessages);
        }

        /// <summary>
        /// Must run on the UI thread; it raises a DTE command whose argument is the two file paths.
        /// </summary>
        private void DiffFilesUsingDefaultTool( string file1, string file2 )
        {
            // https://github.com/dotnet/project-system/blob/e071104073e36b7d907092450de91de09c46ea2a/src/Microsoft.VisualStudio.ProjectSystem.Managed/CoreProject.cs#L395

            ThreadHelper.ThrowIfNotOnUIThread( nameof(this.DiffFilesUsingDefaultTool) );

            var commandGuid = "{5D4C0442-C0A2-4BE8-9B4D-AB1C28450942}";
            var commandId = 256;
            // Each path is quoted so paths with spaces stay single arguments; the same variable is
            // passed as both input and output of Raise.
            object? inputIgnored = "\"" + file1 + "\" \"" + file2 + "\"";

            using ( new NewDocumentStateScope( __VSNEWDOCUMENTSTATE.NDS_Provisional, VSConstants.NewDocumentStateReason.SolutionExplorer ) )
            {
                this._services!.DTE.Commands.Raise( commandGuid, commandId, ref inputIgnored, ref inputIgnored );
            }
        }

        /// <summary>
        /// Runs the command.
        /// </summary>
        /// <param name="project">If not <see langword="null"/>, opens the preview of this <see cref="Project"/> instead of the active document.</param>
        /// <param name="filePath">If not <see langword="null"/>, the path of the file that must be compared.</param>
        /// <param name="cancellationToken"></param>
        public async Task ExecuteAsync( Project? project, string? filePath, CancellationToken cancellationToken )
        {
            // Runs inside a wait dialog that appears after two seconds; the outcome is recorded in
            // these locals and reported only after the dialog is disposed.
            var succeeded = false;
            string[]? errors = null;

            // We don't want to invoke this commend if we are still in initialization phase.
            using ( var dialog = ThreadedWaitDialogHelper.StartWaitDialog(
                       this._services!.ThreadedWaitDialogFactory,
                       "Metalama Tools for Visual Studio",
                       new ThreadedWaitDialogProgressData( "Please wait while Visual Studio is initializing.", null, null, true ),
                       TimeSpan.FromSeconds( 2 ) ) )
            {
                // Either the caller's token or the user cancelling the dialog stops the work.
                using ( var combinedCancellation = cancellationToken.CombineWith( dialog.UserCancellationToken ) )
                {
                    try
                    {
                        // A failed license check returns without an info bar.
                        if ( !await this._services.LicensingService!.CheckLicenseAsync( combinedCancellation.Token ) )
                        {
                            return;
                        }

                        (succeeded, errors) = await this.ExecuteCoreAsync( project, filePath, dialog.Progress, combinedCancellation.Token );
                    }
                    catch ( OperationCanceledException )
                    {
                        // Cancellation is swallowed and shows no message.
                        return;
                    }
                }
            }

            // Messages are formatted as: null or empty gives "unknown error."; one message gives a
            // space then the message; several give a newline followed by the messages on separate
            // lines. A success that still carries messages shows them in a separate info bar.
            if ( !succeeded )
            {
                this._logger.Warning?.Log( "ExecuteCoreAsync failed: " + (errors == null || errors.Length == 0 ? "unknown error." : errors.Length <= 1 ? " " + errors[0] : Environment.NewLine + string.Join( Environment.NewLine, errors )) );

                // The info bar is not awaited and is tied to the application-closing token, not
                // the command's token, so it outlives the command.
                _ = this._services.InfoBarService!.ShowInfoBarAsync(
                    "Cannot preview the transformed code: " + (errors == null || errors.Length == 0 ? "unknown error." : errors.Length <= 1 ? " " + errors[0] : Environment.NewLine + string.Join( Environment.NewLine, errors )),
                    _infoBarCategory,
                    ApplicationClosingCancellation.Token );
            }
            else if ( errors is { Length: >= 1 } )
            {
                // Maybe there were warnings.
                _ = this._services.InfoBarService!.ShowInfoBarAsync(
                    "The transformed code reported errors: " + (errors.Length <= 1 ? " " + errors[0] : Environment.NewLine + string.Join( Environment.NewLine, errors )),
                    _infoBarCategory,
                    ApplicationClosingCancellation.Token );
            }
        }

        /// <summary>
        /// Menu invocation always uses active-document mode.
        /// </summary>
        protected override async Task OnInvokedAsync( object sender, EventArgs e, CancellationToken cancellationToken )
        {
            await this.ExecuteAsync( null, null, cancellationToken );
        }

        /// <summary>
        /// Holds the services the command uses; IsInitialized from the base class is checked before
        /// the menu item is enabled.
        /// </summary>
        private class ImportedServices : AsyncInitializedObject
        {
            [ImportService]
            public MetalamaServiceProvider? MetalamaServiceProvider { get; private set; }

            [ImportService]
            public IVsThreadedWaitDialogFactory? ThreadedWaitDialogFactory { get; private set; }

            [ImportService]
            public IInfoBarService? InfoBarService { get; private set; }

            [ImportService]
            public ActiveDocumentTracker? ActiveDocumentTracker { get; private set; }

            [ImportService]
            public WorkspaceProvider? WorkspaceProvider { get; private set; }

            [ImportService]
            public ILicensingService? LicensingService { get; private set; }

            [ImportService]
            public IWorkspaceInfo? WorkspaceInfo { get; private set; }

            [ImportService]
            public DTE DTE { get; private set; } = null!;
        }

        /// <summary>
        /// Enabled only when the services are initialized, a solution is known, and at least one
        /// target of any project uses the Metalama aspect framework; re-evaluated on each status
        /// query.
        /// </summary>
        protected override void OnBeforeStatusQueried( object sender, EventArgs e )
        {
            base.Enabled = this._services is { IsInitialized: true, WorkspaceInfo: { Solution: not null } } &&
                           this._services.WorkspaceInfo.Solution.Projects.SelectMany( x => x.Targets )
                               .Any(
                                   t => t.AspectFramework.Kind == AspectFrameworkKind.Metalama );
        }
    }
}
