/*
 * Opens the Learning Hub tool window once per service instance when a solution opens, but only if
 * the user has chosen a product and enabled opening on startup. Initialization registers the
 * solution-opening callback. That callback checks a one-time flag and the options, then starts a
 * delayed show of the window.
 */
using PostSharp.Settings;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Services;
using PostSharp.VisualStudio.Package.Services.Configuration;
using PostSharp.Patterns.Threading;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Package.View.LearningHub;

[AutoExportService( typeof(IAsyncAutoStartService), typeof(LearningHubService) ), Shared]
public sealed class LearningHubService : AsyncInitializedObject, IAsyncAutoStartService
{
    /// <summary>
    /// Set once a show has been started, so later solution openings handled by this instance skip
    /// the window.
    /// </summary>
    private bool _learningToolWindowOpenedOnce;

    [Import] private IToolWindowManager ToolWindowManager { get; set; } = null!;

    [Import] private IWorkspaceStatusService WorkspaceStatusService { get; set; } = null!;

    [Import] private ILearningHubOptions LearningHubOptions { get; set; } = null!;

    [Aspects.MainThreadPerformanceMonitor]
    protected override async Task InitializeAsync(CancellationToken cancellationToken)
    {
        await base.InitializeAsync(cancellationToken);

        // The callback is registered only here, so solution openings trigger nothing until
        // initialization has run.
        this.WorkspaceStatusService.RegisterSolutionOpeningAction(this.OnSolutionOpening);
    }

    /// <summary>
    /// Startup has no work of its own; everything is driven by the registered callback.
    /// </summary>
    public Task StartServiceAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    [Aspects.LogException(ApplyToStateMachine = false)]
    private void OnSolutionOpening()
    {
        TraceUtility.TraceInformation(
            "Solution opened. Checking if we should open the Learning toolbox.");

        if (_learningToolWindowOpenedOnce)
        {
            TraceUtility.TraceInformation(
                "Do not open the learning toolbox because it was already opened in this session.");
            return;
        }

        if (this.LearningHubOptions.Product == LearningHubProduct.None)
        {
            TraceUtility.TraceInformation(
                "Do not open the learning toolbox because the user did not choose a product.");
            return;
        }

        if (this.LearningHubOptions.OpenOnStartup)
        {
            TraceUtility.TraceInformation("Opening the Learning Path tool window.");
            // The task is not awaited, so the flag is set as soon as the delayed show starts, not
            // when the window appears.
            this.ShowLearningHubToolWindowAsync();

            _learningToolWindowOpenedOnce = true;
        }
    }

    [Background]
    public async Task ShowLearningHubToolWindowAsync(
        int delay = 5000)
    {
        // Waits 5000 ms by default; cancelling the application-closing token ends the wait with a
        // cancellation before the window is shown.
        await Task.Delay(delay, ApplicationClosingCancellation.Token);
        await this.ToolWindowManager.ShowToolWindowAsync<LearningHubToolWindow>();
    }
}
