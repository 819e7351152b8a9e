/*
 * Tracks whether the open workspace is licensed and whether evaluation is open, and raises
 * PropertyChanged when either changes. Initialization subscribes to solution updates and to each
 * aspect framework's licensing PropertyChanged, then computes both flags once. Every such event,
 * and a solution-instance change seen by IsWorkspaceLicensedAsync, funnels into ComputeIsLicensed.
 * CheckLicenseAsync builds on that check and shows an info bar, with an action that opens the
 * licensing options page, when the workspace is not licensed.
 */
using Microsoft.VisualStudio.Threading;
using PostSharp.Patterns.Caching;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.CodeLens.Common;
using PostSharp.VisualStudio.Package.View.Options;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Model.InfoBars;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.Services;
using PostSharp.VisualStudio.Abstractions.Services.AspectFramework;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Package.Services.Licencing
{
    [OwnExport( typeof(ILicensingService) )]
    internal sealed class LicensingService : AsyncInitializedObject, ILicensingService
    {
        /// <summary>
        /// Fixed category passed with every info bar this service shows.
        /// </summary>
        private static readonly Guid _infoBarCategory = Guid.Parse("6e0b1b92-60ba-41c4-b880-8f632aed5367");
        /// <summary>
        /// Solution instance last inspected by ComputeIsLicensed, compared by reference in
        /// IsWorkspaceLicensedAsync.
        /// </summary>
        private ISolutionInfo? _solutionInfo;

        [Lazy]
        private IReadOnlyList<IAspectFramework> AspectFrameworks { get; set; }
        [Lazy]
        private IInfoBarService InfoBarService { get; set; }
        [Lazy]
        private IWorkspaceInfo WorkspaceInfo { get; set; }
        [Lazy]
        private IIdeService IdeService { get; set; }

        protected override async Task InitializeAsync(CancellationToken cancellationToken)
        {
            await base.InitializeAsync(cancellationToken);
            
            // Subscriptions must exist before the first computation so no later change is missed.
            this.WorkspaceInfo.SolutionUpdated += this.OnSolutionUpdated;
            foreach (var aspectFramework in this.AspectFrameworks)
            {
                aspectFramework.Licensing.PropertyChanged += this.OnAspectFrameworkLicensingChanged;
            }
            
            this.ComputeIsLicensed();
        }

        private void OnAspectFrameworkLicensingChanged( object? sender, PropertyChangedEventArgs e ) => this.ComputeIsLicensed();
        
        private void OnSolutionUpdated(object? sender, EventArgs e) => this.ComputeIsLicensed();

        private void ComputeIsLicensed()
        {
            // Evaluation counts as open only when every framework reports it, and stays false
            // while IsInitialized is false.
            var isEvaluationOpen = this.IsInitialized && this.AspectFrameworks.All( f => f.Licensing.IsEvaluationOpen ); 
            var isLicensed = false;

            // Because this branch keeps a true value, IsLicensed never goes back to false once
            // set.
            if ( this.IsLicensed )
            {
                // We don't need to invalidate because the license is invariant.
                isLicensed = true;
            }
            else if ( this.AspectFrameworks.Any( f => f.Licensing.HasUserLicense ) )
            {
                isLicensed = true;
            }
            else if ( this.WorkspaceInfo.Solution != null )
            {
                // Only this branch records the solution, so the cache is left unchanged when an
                // earlier branch decides the result.
                this._solutionInfo = this.WorkspaceInfo.Solution;
                // One licensed project is enough: a solution with three projects where only the
                // second is licensed yields true.
                isLicensed = this._solutionInfo.Projects.Any( p => p.IsVsxLicensed );
            }
            else
            {
                isLicensed = false;
            }

            var anyPropertyChanged = false;
            var isEvaluationOpenChanged = false;

            // Both properties are stored before any event is raised, so a handler reading either
            // one sees the new values.
            if ( isEvaluationOpen != this.IsEvaluationOpen )
            {
                isEvaluationOpenChanged = true;
                this.IsEvaluationOpen = isEvaluationOpen;
            }

            if ( isLicensed != this.IsLicensed )
            {
                anyPropertyChanged = true;
                this.IsLicensed = isLicensed;
            }

            if ( anyPropertyChanged )
            {
                // The IsLicensed notification is raised before the IsEvaluationOpen one when both
                // change.
                this.OnPropertyChanged(nameof(this.IsLicensed));
            }

            if ( isEvaluationOpenChanged )
            {
                this.OnPropertyChanged(nameof(this.IsEvaluationOpen));
            }
        }

        public bool IsLicensed { get; private set; }
        public bool IsEvaluationOpen { get; private set; }

        /// <summary>
        /// Returns at once when already licensed, since that state is never reset. Otherwise it
        /// awaits the current solution and recomputes only when it is a different instance from the
        /// cached one; the same instance returns the stored result.
        /// </summary>
        public async ValueTask<bool> IsWorkspaceLicensedAsync(CancellationToken cancellationToken)
        {
            if ( this.IsLicensed )
            {
                return true;
            }
            
            var newSolution = await this.WorkspaceInfo.GetSolutionAsync( cancellationToken );
            
            // If the solution does not change, we don't need to recompute the licensing status.
            if ( !ReferenceEquals( newSolution, this._solutionInfo ) )
            {
                this.ComputeIsLicensed();
            }

            return this.IsLicensed;
        }
        
        /// <summary>
        /// Returns false after showing an error info bar when the workspace is unlicensed; the info
        /// bar's action closes the bar when clicked.
        /// </summary>
        public async Task<bool> CheckLicenseAsync(CancellationToken cancellationToken = default)
        {
            if ( !await this.IsWorkspaceLicensedAsync(cancellationToken))
            {
                await this.InfoBarService.ShowInfoBarAsync(
                    "This feature requires an active Metalama or PostSharp subscription.", _infoBarCategory,
                    InfoBarIcon.Error, cancellationToken, new InfoBarAction("License options",ShowLicenseOptions, CloseOnClick:true ));
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Callback for the info bar action; opens the licensing options page through the IDE
        /// service.
        /// </summary>
        private void ShowLicenseOptions()
        {
            this.IdeService.ShowOptionPage( typeof(LicensingOptionsPage) );
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Does nothing when there are no subscribers.
        /// </summary>
        private void OnPropertyChanged(string propertyName) =>
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
