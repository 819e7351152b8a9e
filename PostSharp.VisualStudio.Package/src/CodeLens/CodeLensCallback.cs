/*
 * Serves Visual Studio CodeLens requests for C# and Basic files by handing each one to the aspect
 * framework CodeLens provider of the project the request comes from. A provider is found by
 * mapping the Roslyn project id through the notification hub's workspace and solution to the
 * project target. If any link in that chain is not available yet, or the licensing service reports
 * no license, a placeholder result is returned instead. Detail results are rebuilt so that no
 * collection is null. Hub info joins the main hub pipe with any pipes the project's provider
 * reports.
 */
using JetBrains.Annotations;
using Metalama.Framework.DesignTime.Rpc;
using Microsoft.VisualStudio.Language.CodeLens;
using Microsoft.VisualStudio.Language.CodeLens.Remoting;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using PostSharp.Settings;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Services;
using PostSharp.VisualStudio.Abstractions.Services.AspectFramework;
using PostSharp.VisualStudio.CodeLens.Common;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CodeLensDescriptor = Microsoft.VisualStudio.Language.CodeLens.Remoting.CodeLensDescriptor;

namespace PostSharp.VisualStudio.Package.CodeLens
{
    /// <summary>
    /// Exported through MEF as the listener that CodeLens calls back into, for both content types.
    /// </summary>
    [System.ComponentModel.Composition.Export( typeof(ICodeLensCallbackListener) )]
    [ContentType( "CSharp" )]
    [ContentType( "Basic" )]
    public class CodeLensCallback : ICodeLensCallbackListener, ICodeLensCallback
    {
        /// <summary>
        /// The hub is read in two ways. The provider lookup checks IsAvailable and gives up at
        /// once, while GetNotificationHubInfoAsync awaits the value until it exists.
        /// </summary>
        [Import( IsReplaceable = true )]
        private AsyncRef<VsxProjectsNotificationHub> Hub { get; set; }

        [Import]
        private AsyncRef<ILicensingService> LicensingService { get; set; }

        private ValueTask<IAspectCodeLensProvider?> GetProviderAsync(
            CodeLensDescriptorContext descriptorContext,
            CancellationToken cancellationToken )
        {
            // Without an applicable span there is nothing to annotate. A default ValueTask of this
            // type completes with null, so callers fall back to the "-" placeholder.
            if ( !descriptorContext.ApplicableSpan.HasValue )
            {
                TraceUtility.TraceInformation( "GetDataPoint: returning null because the span is null." );

                return default;
            }

            // Find the target framework for this project

            var projectGuid = new Guid( (string) descriptorContext.Properties["RoslynProjectIdGuid"] );

            // The project id string read above is parsed by the Guid constructor, so a missing or
            // malformed property throws here rather than yielding null.
            return this.GetProviderAsync( projectGuid, cancellationToken );
        }

        private async ValueTask<IAspectCodeLensProvider?> GetProviderAsync( Guid projectGuid, CancellationToken cancellationToken )
        {
            // Checking availability instead of awaiting keeps CodeLens from blocking while the hub
            // is still loading.
            if ( !this.Hub.IsAvailable )
            {
                TraceUtility.TraceInformation( "The hub is not available yet." );

                return null;
            }

            // Each null step below (workspace, solution, project target) ends the lookup with null
            // rather than throwing, since these are filled in over time.
            var workspaceInfo = await this.Hub.Value.WorkspaceInfo.GetValueAsync( cancellationToken );

            if ( workspaceInfo == null )
            {
                TraceUtility.TraceInformation( "The workspace is not yet available." );

                return null;
            }

            var solution = workspaceInfo.Solution;

            if ( solution == null )
            {
                TraceUtility.TraceInformation( "The solution is not yet available." );

                return null;
            }

            // Rebuilds the ProjectId from the same Guid, so the solution lookup uses the identity
            // the descriptor context carried.
            var projectId = Microsoft.CodeAnalysis.ProjectId.CreateFromSerialized( projectGuid );

            var projectTarget = solution.GetProjectTarget( projectId );

            if ( projectTarget == null )
            {
                TraceUtility.TraceInformation( "No active project target." );

                return null;
            }

            return projectTarget.AspectFramework.CodeLensProvider;
        }

        [UsedImplicitly]
        public async Task<CodeLensDataPointDescriptor?> GetDataPointSummaryAsync(
            CodeLensDescriptor descriptor,
            CodeLensDescriptorContext descriptorContext,
            CancellationToken cancellationToken )
        {
            var licensingServiceReference = await this.LicensingService.GetValueAsync( cancellationToken );

            // When unlicensed, a "-" summary is shown and the hub and provider are never touched.
            if ( !licensingServiceReference.IsLicensed )
            {
                return new CodeLensDataPointDescriptor() { Description = "-" };
            }

            var provider = await this.GetProviderAsync( descriptorContext, cancellationToken );

            if ( provider == null )
            {
                // A missing provider gets the same "-" summary, so the cause is not visible to the
                // user.
                return new CodeLensDataPointDescriptor() { Description = "-" };
            }

            // The result comes straight from the provider, unlike the details path, which
            // normalizes its result.
            return await provider.GetDataPointSummaryAsync( descriptor, descriptorContext, cancellationToken );
        }

        [UsedImplicitly]
        public async Task<CodeLensDetailsDescriptor> GetDataPointDetailsAsync(
            CodeLensDescriptor descriptor,
            CodeLensDescriptorContext descriptorContext,
            CancellationToken cancellationToken )
        {
            var licensingServiceReference = await this.LicensingService.GetValueAsync( cancellationToken );

            CodeLensDetailsDescriptor entries;

            // The unlicensed case also produces an empty descriptor, and it still goes through the
            // normalization below.
            if ( !licensingServiceReference.IsLicensed )
            {
                entries = new CodeLensDetailsDescriptor();
            }
            else
            {
                var provider = await this.GetProviderAsync( descriptorContext, cancellationToken );

                entries = provider == null
                    ? new CodeLensDetailsDescriptor()
                    : await provider.GetDataPointDetailsAsync( descriptor, descriptorContext, cancellationToken );
            }

            // That's the way to avoid null exceptions.

            return new CodeLensDetailsDescriptor()
            {
                AdditionalCustomData = entries.AdditionalCustomData ?? Array.Empty<object>(),
                CustomData = entries.CustomData ?? Array.Empty<object>(),
                Entries = entries.Entries ?? Array.Empty<CodeLensDetailEntryDescriptor>(),
                Headers = entries.Headers ?? Array.Empty<CodeLensDetailHeaderDescriptor>(),
                PaneNavigationCommands = entries.PaneNavigationCommands ?? Array.Empty<CodeLensDetailPaneCommand>(),
                SelectionMode = entries.SelectionMode
            };
        }

        /// <summary>
        /// Unlike the CodeLens methods, this one checks no license and awaits the hub, so it waits
        /// until the hub is created.
        /// </summary>
        public async Task<NotificationHubInfo> GetNotificationHubInfoAsync( Guid projectId, CancellationToken cancellationToken )
        {
            var hub = await this.Hub.GetValueAsync( cancellationToken );

            // Main hub
            var pipeNames = new List<string>( 2 ) { hub.PipeName };
            // Stays null when the project has no provider or no design-time hub, and only the main
            // pipe is returned.
            Version? version = null;

            // Pipes specific to the project.
            var provider = await this.GetProviderAsync( projectId, cancellationToken );
            if ( provider != null )
            {
                var projectDesignTimeHub = await provider.GetNotificationHubInfoAsync( projectId, cancellationToken );

                if ( projectDesignTimeHub != null )
                {
                    // The main hub pipe stays first, and every project pipe follows in the order
                    // the provider gave.
                    pipeNames.AddRange( projectDesignTimeHub.PipeNames );
                    version = projectDesignTimeHub.Version;
                }
            }

            return new NotificationHubInfo( pipeNames, version );
        }
    }
}
