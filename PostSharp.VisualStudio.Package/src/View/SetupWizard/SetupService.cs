/*
 * Runs at Visual Studio tool startup and shows a setup wizard once a solution opens, on the first
 * run or when no license is present and the user has not opted for a license in source code.
 * StartServiceAsync pauses toast notifications, records that setup has run and registers the
 * solution-opening callback. That callback either shows the wizard or skips it. Both paths end in
 * OnSetupWindowClosed, which lifts the toast pause and, on the first run, opens the welcome and
 * learning hub views and notifies each aspect framework.
 */
using Metalama.Backstage.Extensibility;
using Metalama.Backstage.UserInterface;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Services;
using PostSharp.VisualStudio.Abstractions.Services.AspectFramework;
using PostSharp.VisualStudio.Abstractions.View;
using PostSharp.VisualStudio.Package.Services.Configuration;
using PostSharp.VisualStudio.Package.View.LearningHub;
using PostSharp.Settings;
using PostSharp.Settings.Profiling;
using PostSharp.Settings.SollaRen.Resources;
using PostSharp.Settings.Wizard;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Package.View.SetupWizard
{
	[AutoExportService( typeof(IAsyncAutoStartService) ), Shared]
	public class SetupService : AsyncInitializedObject, IAsyncAutoStartService
	{
		[Import] private IVsxSetupOptions? Options { get; set; }

		[Import] private IWorkspaceStatusService? WorkspaceInfoService { get; set; }
		[Import] private LearningHubService? LearningHubService { get; set; }
		[Import] private ILicensingService? LicensingService { get; set; }

		[ImportMany] private IReadOnlyList<IAspectFramework>? AspectFrameworks { get; set; }

		private IToastNotificationStatusService? _toastNotificationStatusService;
		private IDisposable? _toastNotificationPauseCookie;


		public Task StartServiceAsync(CancellationToken cancellationToken)
		{
			// Read before HasExecuted is set to true further down, so the callback still sees the
			// true first-run state.
			var isFirstExecution = !this.Options!.HasExecuted;
			if (isFirstExecution || (!this.LicensingService!.IsLicensed && !this.Options.PrefersLicenseInSourceCode))
			{
				this._toastNotificationStatusService = BackstageServiceFactory.ServiceProvider.GetRequiredBackstageService<IToastNotificationStatusService>();
				// The pause lasts at most ten minutes and ends earlier when OnSetupWindowClosed
				// disposes the cookie.
				this._toastNotificationPauseCookie = this._toastNotificationStatusService.PauseAll( TimeSpan.FromMinutes( 10 ) );

				var mutableOptions = (IVsxSetupOptions) this.Options.GetEditable();
				// Saved before the wizard appears, so the next start is not a first run even if no
				// solution is ever opened.
				mutableOptions.HasExecuted = true;
				mutableOptions.Save();

				this.WorkspaceInfoService!.RegisterSolutionOpeningAction( () => this.OnSolutionOpeningAsync( isFirstExecution ) );
			}

			return Task.CompletedTask;
		}

		[NoThreadMonitoring]
		private async Task OnSolutionOpeningAsync(bool isFirstExecution)
		{	
			var process = new SetupWizardProcess(isFirstExecution);
			// If the process has no parts, no window opens.
			if (await process.HasAnyPartAsync(ApplicationClosingCancellation.Token))
			{
				var setupWizardWindow = new VsWizardWindow(PostSharpBranding.Instance, new IWizardProcess[] { process })
				{
					ShowAsDialog = false,
					Title = "Setup Visual Studio Tools for Metalama & PostSharp"
				};
				setupWizardWindow.Closed += (_, _) => OnSetupWindowClosed(process, isFirstExecution);
				setupWizardWindow.ShowModal();
			}
			else
			{
				// Without a window there is no Closed event, so the close steps run here to
				// release the toast pause.
				OnSetupWindowClosed(process, isFirstExecution);
			}
		}

		private void OnSetupWindowClosed(SetupWizardProcess process, bool isFirstExecution)
		{
			// Set only in StartServiceAsync, which registers this path in the same branch.
			this._toastNotificationPauseCookie!.Dispose();

			// If this is the first execution of this version after installation.
			if (isFirstExecution)
			{
				Task.Run(process!.ShowWelcomePageAfterFirstActivationAsync);

				_ = Task.Run(() => LearningHubService!.ShowLearningHubToolWindowAsync());

				foreach (var aspectFramework in this.AspectFrameworks!)
				{
					aspectFramework.OnVsxFirstInitialized();
				}
			}
		}
	}
}
