/*
 * Implements a Visual Studio menu command that shows the code Metalama produces for a C# file.
 * ExecuteAsync shows a wait dialog and runs ExecuteCoreAsync. It is reached from the menu through
 * OnInvokedAsync with no project or path, or called directly with a project and a file path.
 * ExecuteCoreAsync finds the document, gets the Metalama compiler service provider and asks its
 * preview service for the transformed syntax tree. It writes the result to a temporary folder and
 * opens it either as a diff against the input or on its own. Failures come back as messages that
 * ExecuteAsync shows in an info bar. OnBeforeStatusQueriedAsync reuses the same lookup helpers
 * under a one-second timeout to decide whether the menu item is visible.
 */
using JetBrains.Annotations;
using Microsoft;
using Microsoft.CodeAnalysis;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using Metalama.Backstage.Diagnostics;
using Metalama.Backstage.Utilities;
using Metalama.Framework.DesignTime.Contracts.EntryPoint;
using Metalama.Framework.DesignTime.Contracts.Preview;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Services;
using PostSharp.VisualStudio.Abstractions.Services.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.View;
using PostSharp.VisualStudio.Metalama.Utilities;
using System;
using System.Diagnostics.CodeAnalysis;
#pragma warning disable VSTHRD105
#pragma warning disable VSTHRD010
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Metalama.Preview;

using PostSharp.VisualStudio.Abstractions.Tasks;

[Immutable]
internal sealed partial class PreviewCommand : AsyncDynamicMenuCommandBase
{
    private readonly ILogger _logger;

    /// <summary>
    /// Shared by every method here; only the status query checks IsInitialized before touching it.
    /// </summary>
    private readonly ImportedServices _services;

    /// <summary>
    /// Returns the all-null default while the workspace is still loading, so callers read "no
    /// document and no errors" as "not ready yet" rather than as a failure.
    /// </summary>
    private async Task<(Document? Document, SyntaxTree? SyntaxTree, string[]? ErrorMessages)> TryGetActiveDocumentAsync(
        CancellationToken cancellationToken)
    {
        var workspaceTask = _services.WorkspaceProvider.GetFinalWorkspaceAsync(cancellationToken);

        // The workspace task is not awaited when pending, so neither the command nor the status
        // query blocks while a solution loads.
        if (!workspaceTask.IsCompleted)
        {
            return default;
        }

        var workspace = await workspaceTask;
            
        await _services.ActiveDocumentTracker.WhenInitializedAsync(cancellationToken);

        // The tracker is queried only after switching to the UI thread.
        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

        var documentId = _services.ActiveDocumentTracker.GetActiveDocument(workspace);

        if (documentId == null)
        {
            return (null, null, new[] { "The current document is not a part of the current solution." });
        }

        var document = workspace.CurrentSolution.GetDocument(documentId);

        // A document missing from the solution snapshot and one with no file path both get the
        // same message.
        if (document?.FilePath == null)
        {
            return (null, null, new[] { "The current document is not a C# file." });
        }

        var syntaxTree = await document.GetSyntaxTreeAsync(cancellationToken);

        return (document, syntaxTree, null);
    }

    /// <summary>
    /// The third value is false only for conditions that are expected to clear by themselves: a
    /// compilation with no references, or a provider task that is still pending. The status query
    /// keeps the command visible in those cases.
    /// </summary>
    private async Task<(ICompilerServiceProvider? CompilerServiceProvider, string[]? ErrorMessages, bool Attempt)> TryGetServiceProviderAsync(
        Project project,
        CancellationToken cancellationToken)
    {
        var compilation = await project.GetCompilationAsync(cancellationToken);

        if (compilation == null)
        {
            return (null, new[] { "This document is not a part of the current solution." }, true);
        }

        // An empty reference list is taken as a sign that the project has not finished loading.
        if (compilation.ExternalReferences.IsEmpty)
        {
            this._logger.Warning?.Log("The compilation has no reference.");

            return (null, new[] { "The initialization of Visual Studio has not completed." }, false);
        }

        var serviceProvider = _services.MetalamaServiceProvider.GetServiceProviderAsync(project, cancellationToken);

        // A pending provider task is reported as "not ready" instead of being awaited.
        if (!serviceProvider.IsCompleted)
        {
            this._logger.Warning?.Log("DesignTimeEntryPointConsumer.GetServiceProviderAsync has not completed.");

            return (null, new[] { "The initialization of Visual Studio Tools for Metalama has not completed." }, false);
        }

        var compilerServiceProvider = await serviceProvider;

        if (compilerServiceProvider == null)
        {
            return (null, new[]
            {
                "The initialization of Visual Studio Tools for Metalama has not completed."
            }, true);
        }

        return (compilerServiceProvider, null, true);
    }
        
    /// <summary>
    /// Runs in one of two modes: with no project and no path it uses the active editor document;
    /// with both it previews that file of the project.
    /// </summary>
    private async Task<(bool Success, string[]? ErrorMessages)> ExecuteCoreAsync(
        Project? project,
        string? filePath,
        IProgress<ThreadedWaitDialogProgressData> progress,
        CancellationToken cancellationToken)
    {
        // Mixed input, such as a project with a null path, is rejected before any work starts.
        if (project == null || filePath == null)
        {
            if (project != null || filePath != null)
            {
                throw new ArgumentException($"Either both project and fileName have to be null, or both have to be not null (project: {project?.ToString() ?? "null"}, filePath: {filePath ?? "null"})");
            }
        }
            
        string[]? errorMessages = null;
                
        Document? document;
        SyntaxTree? syntaxTree;
            
        if (project == null)
        {
            (document, syntaxTree, errorMessages) = await this.TryGetActiveDocumentAsync(cancellationToken);
        }
        else
        {
            // Files are matched by exact path. When no document matches, the project still carries
            // the request and the syntax tree stays null, which later selects the single-file view
            // instead of a diff.
            document = project.Documents.FirstOrDefault(d => d.FilePath == filePath);
            syntaxTree = document == null ? null : await document.GetSyntaxTreeAsync(cancellationToken);
        }

        if (errorMessages != null)
        {
            return (false, errorMessages);
        }

        // Both can be null only in active-document mode while the workspace is loading, since
        // TryGetActiveDocumentAsync then returns its default.
        if (document == null && project == null)
        {
            return (false, new[] { "Visual Studio is not yet fully initialized." });
        }

        // When document is null, project cannot be null here. Both null only happens in the
        // active-document branch, on error or while the workspace loads, and returns above.
        var (serviceProvider, compilerServiceProviderErrorMessages, _) =
            await this.TryGetServiceProviderAsync(document?.Project ?? project!, cancellationToken);

        // Overwrites the earlier null, so only the provider lookup's messages are checked from
        // here on.
        errorMessages = compilerServiceProviderErrorMessages;

        if (errorMessages != null)
        {
            return (false, errorMessages);
        }

        if (serviceProvider == null)
        {
            return (false, new[] { "Visual Studio Tools for Metalama is not yet fully initialized." });
        }

        // Cancellation is checked once more before the transformation, which is the slow step.
        cancellationToken.ThrowIfCancellationRequested();

        var previewService = serviceProvider.GetServiceSafe<ITransformationPreviewService>();

        // A null service means the Metalama version referenced by the project does not expose the
        // preview service.
        if (previewService == null)
        {
            return (false,
                new[] { "The version of Metalama installed in the project does not support this feature." });
        }

        progress.Report(new ThreadedWaitDialogProgressData("Please wait while Metalama is transforming the file.", null, null, true));
            
        IPreviewTransformationResult previewResult;

        // A null path means active-document mode, where the earlier checks guarantee a document;
        // an explicit path needs the newer ITransformationPreviewService2 interface.
        if (filePath == null)
        {
            previewResult = await previewService.PreviewTransformationAsync(document!, cancellationToken);
        }
        else
        {
            // ReSharper disable once SuspiciousTypeConversion.Global
            if (previewService is not ITransformationPreviewService2 previewService2)
            {
                throw new InvalidOperationException("Metalama version mismatch regarding ITransformationPreviewService2.");
            }
                
            previewResult = await previewService2.PreviewGeneratedFileAsync(project!, filePath, cancellationToken);
        }

        // A failed preview returns the service's own messages. A successful one may still return
        // messages, which ExecuteAsync shows as "reported errors".
        if (!previewResult.IsSuccessful || previewResult.TransformedSyntaxTree == null)
            return (false, previewResult.ErrorMessages);

        var transformedSourceString = await previewResult.TransformedSyntaxTree.GetTextAsync(cancellationToken);

        var transformedDocumentDirectory = Path.Combine(
                MetalamaPathUtilities.GetTempPath(),
                "Metalama", /* Not to be changed without good reason. Must match extension. */
                "Preview");

        Directory.CreateDirectory(transformedDocumentDirectory);

        // A GUID makes each preview's file pair unique. For example "Foo.cs" becomes
        // "Foo-<guid>-output.cs" and "Foo-<guid>-input.cs".
        var temporaryFileName = Path.GetFileNameWithoutExtension(document?.FilePath ?? filePath) + "-" + Guid.NewGuid();

        var transformedDocumentPath = Path.Combine(transformedDocumentDirectory, temporaryFileName + "-output.cs");

        // Uses the input tree's encoding when it is known, otherwise UTF-8.
        File.WriteAllText(transformedDocumentPath, transformedSourceString.ToString(), syntaxTree?.Encoding ?? Encoding.UTF8 );

        // With an input tree, the original text is written next to the output and the two are
        // diffed. Without one, only the output file is opened.
        if ( syntaxTree != null )
        {
            var inputSourceString = (await syntaxTree.GetTextAsync(cancellationToken)).ToString();
            var inputDocumentPath = Path.Combine(transformedDocumentDirectory, temporaryFileName + "-input.cs");
            File.WriteAllText( inputDocumentPath, inputSourceString, syntaxTree.Encoding ?? Encoding.UTF8 );
        
            progress.Report(new ThreadedWaitDialogProgressData("Please wait while Metalama is opening the diff window.", null, null, true));

            this.DiffFilesUsingDefaultTool( inputDocumentPath, transformedDocumentPath );
        }
        else
        {
            // The file is opened as a provisional (preview-tab) document for as long as the scope
            // lasts.
            using ( new NewDocumentStateScope( __VSNEWDOCUMENTSTATE.NDS_Provisional, VSConstants.NewDocumentStateReason.SolutionExplorer ) )
            {
                this._services.DTE.ItemOperations.OpenFile(transformedDocumentPath, EnvDTE.Constants.vsViewKindPrimary );
            }
        }

        return (true, previewResult.ErrorMessages);
    }

    /// <summary>
    /// Raises a Visual Studio command identified by a GUID and id, passing both quoted paths as one
    /// argument string. It throws when called off the UI thread.
    /// </summary>
    private void DiffFilesUsingDefaultTool(string file1, string file2)
    {
        Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread("DiffFilesUsingDefaultTool");
            
        // Quoting keeps paths that contain spaces intact.
        object args = $"\"{file1}\" \"{file2}\"";
        var dte = _services.DTE;

        using ( new NewDocumentStateScope( __VSNEWDOCUMENTSTATE.NDS_Provisional, VSConstants.NewDocumentStateReason.SolutionExplorer ) )
        {
            dte.Commands.Raise("{5D4C0442-C0A2-4BE8-9B4D-AB1C28450942}", (int)0x100, ref args, ref args);
        }
    }

    /// <summary>
    /// Menu invocation always uses active-document mode.
    /// </summary>
    protected override Task OnInvokedAsync(object sender, EventArgs e, CancellationToken cancellationToken)
        => this.ExecuteAsync(null, null, cancellationToken);

    public async Task ExecuteAsync(Project? project, string? filePath, CancellationToken cancellationToken)
    {
        // The dialog appears only if the work takes longer than two seconds.
        using var dialog = ThreadedWaitDialogHelper.StartWaitDialog(_services.ThreadedWaitDialogFactory, "Metalama Tools for Visual Studio",
            new ThreadedWaitDialogProgressData("Please wait while Visual Studio is initializing.", null, null, true),
            TimeSpan.FromSeconds(2));

        // Either the caller's token or the dialog's Cancel button stops the work.
        using var combinedCancellationToken = cancellationToken.CombineWith(dialog.UserCancellationToken);

        (bool Success, string[]? ErrorMessages) result;
        try
        {
            // ReSharper disable once PossiblyMistakenUseOfCancellationToken
            result = await this.ExecuteCoreAsync(project, filePath, dialog.Progress, combinedCancellationToken.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends the command quietly, with no info bar.
            return;
        }

        if (!result.Success)
        {
            this._logger.Warning?.Log("ExecuteCoreAsync failed: " + GetErrorMessage(result.ErrorMessages));

            // The info bar is not awaited and uses the application-closing token, because the
            // combined token is disposed when this method returns.
            _ = _services.InfoBarService.ShowInfoBarAsync("Cannot preview the transformed code: " + GetErrorMessage(result.ErrorMessages), PostSharp.Settings.ApplicationClosingCancellation.Token);
        }
        else if (result.ErrorMessages is { Length: >= 1 })
        {
            _ = _services.InfoBarService.ShowInfoBarAsync("The transformed code reported errors: " + GetErrorMessage(result.ErrorMessages), PostSharp.Settings.ApplicationClosingCancellation.Token);
        }
    }

    /// <summary>
    /// Returns Success false, so the command stays visible, when services or the workspace are not
    /// ready. A document lookup that reports an error returns Success true with no provider, which
    /// hides the command.
    /// </summary>
    private async Task<(ICompilerServiceProvider? ServiceProvider, Document? Document, SyntaxTree? SyntaxTree, bool Success)> TryGetEssentialPreviewAssetsAsync(
        CancellationToken cancellationToken)
    {
        if (!_services.IsInitialized)
        {
            return default;
        }

        var (document, syntaxTree, errorMessages) =
            await this.TryGetActiveDocumentAsync(cancellationToken);

        if (errorMessages != null)
        {
            return (null, document, syntaxTree, true);
        }

        if (document == null)
        {
            return default;
        }

        var project = document.Project;

        var (serviceProvider, _, success) =
            await this.TryGetServiceProviderAsync(project, cancellationToken);

        return (serviceProvider, document, syntaxTree, success);
    }

    protected override async Task OnBeforeStatusQueriedAsync(object sender, EventArgs e, CancellationToken cancellationToken)
    {
        // Status queries are capped at one second so the menu never waits on slow initialization.
        using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        using var combinedCancellationTokenAndTimeout = cancellationToken.CombineWith(timeoutCts.Token);

        try
        {
            // ReSharper disable once PossiblyMistakenUseOfCancellationToken
            var (compilerServiceProvider, document, syntaxTree, success) =
                await this.TryGetEssentialPreviewAssetsAsync(combinedCancellationTokenAndTimeout.Token);

            // Examples: provider, document and tree all found gives visible; provider task still
            // pending gives success false and visible; document not in the solution gives success
            // true, a null provider and hidden.
            this.Visible = (compilerServiceProvider != null && document != null && syntaxTree != null) || !success;
        }
        catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested)
        {
            this.Visible = true;
        }
    }

    /// <summary>
    /// Formats messages for the log and the info bar: null or empty gives "unknown error.", ["x"]
    /// gives " x", and ["a","b"] gives a newline followed by "a", a newline and "b".
    /// </summary>
    private static string GetErrorMessage(string?[]? errorMessages)
    {
        if (errorMessages is null or { Length: 0 }) return "unknown error.";
        if (errorMessages.Length <= 1)
        {
            return " " + errorMessages[0];
        }
        else
        {
            return Environment.NewLine + string.Join(Environment.NewLine, errorMessages);
        }
    }
}
