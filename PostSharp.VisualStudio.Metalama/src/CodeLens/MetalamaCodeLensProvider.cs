/*
 * Supplies CodeLens summaries and details for declarations by resolving the editor span to a
 * Roslyn symbol and asking the project's compiler-provided ICodeLensService for the data.
 * GetPrerequisitesAsync is the shared path: workspace, then project, service, document, syntax
 * root, node and declared symbol. Whenever a step yields nothing it logs a warning and returns
 * default, whose Success is false. The summary and details methods both call it first, pass the
 * service a one-element array to fill, and read the result back from slot 0.
 * GetNotificationHubInfoAsync tells the lens which pipe names to listen on for refresh
 * notifications.
 */
using Microsoft.VisualStudio.Language.CodeLens;
using Microsoft.VisualStudio.Language.CodeLens.Remoting;
using Metalama.Framework.DesignTime.Contracts.CodeLens;
using Metalama.Framework.DesignTime.Contracts.ServiceHub;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Services;
using PostSharp.VisualStudio.Abstractions.Services.AspectFramework;
using PostSharp.VisualStudio.Abstractions.Services.ProjectSystem;
using PostSharp.VisualStudio.CodeLens.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Metalama.Backstage.Diagnostics;

namespace PostSharp.VisualStudio.Metalama.CodeLens
{
    [OwnExport( typeof(IAspectCodeLensProvider) )]
    internal class MetalamaCodeLensProvider : AsyncInitializedObject, IAspectCodeLensProvider
    {
        /// <summary>
        /// Each call site reads Warning with the null-conditional operator, so when it is null the
        /// message, including any interpolated text, is never evaluated.
        /// </summary>
        private readonly ILogger _logger = global::Metalama.Backstage.Extensibility.BackstageServiceFactory.ServiceProvider.GetLoggerFactory().GetLogger( nameof(MetalamaCodeLensProvider) );

        [Import]
        private WorkspaceProvider WorkspaceProvider { get; set; }

        [Import]
        private MetalamaServiceProvider MetalamaServiceProvider { get; set; }

        /// <summary>
        /// Resolves everything the summary and details calls need. Every early exit returns
        /// default, so Success is false and the other three elements are null; callers must check
        /// Success before using them.
        /// </summary>
        private async ValueTask<(bool Success, ICodeLensService CodeLensService, ISymbol Symbol, Compilation Compilation)> GetPrerequisitesAsync( CodeLensDescriptor descriptor, CodeLensDescriptorContext descriptorContext, CancellationToken cancellationToken )
        {
            var span = descriptorContext.ApplicableSpan;

            // An absent span leaves nothing to locate in the syntax tree, so the lookup stops
            // before touching the workspace.
            if (span == null)
            {
                this._logger.Warning?.Log("GetDataPoint: returning null because the span is null.");

                return default;
            }

            var workspace = await this.WorkspaceProvider.GetFinalWorkspaceAsync(cancellationToken);


            // The project is identified by a Guid string stored in the descriptor context's
            // properties rather than by the descriptor's file path; a value that is not a string
            // fails the cast.
            var roslynProjectId = ProjectId.CreateFromSerialized(new Guid((string)descriptorContext.Properties["RoslynProjectIdGuid"]));
            var project = workspace.CurrentSolution.GetProject(roslynProjectId);

            if (project == null)
            {
                this._logger.Warning?.Log("GetDataPoint: returning null because we cannot find the project.");

                return default;
            }

            // A null service means the project does not provide the CodeLens service, so no data
            // is available for this declaration.
            var codeLensService = await this.MetalamaServiceProvider.GetCompilerServiceAsync<ICodeLensService>(project, cancellationToken);

            if (codeLensService == null)
            {
                this._logger.Warning?.Log($"GetDataPoint: returning null because the project '{project.Name}' does not implement the code lens service.");

                return default;
            }

            // The document id is built under the same project id, so the document is looked up
            // only inside the project resolved above.
            var roslynDocumentId = DocumentId.CreateFromSerialized(roslynProjectId, new Guid((string)descriptorContext.Properties["RoslynDocumentIdGuid"]));
            var document = project.GetDocument(roslynDocumentId);

            if (document == null)
            {
                this._logger.Warning?.Log($"GetDataPoint: returning null because we cannot find '{descriptor.FilePath}' among open documents.");

                return default;
            }

            var root = await document.GetSyntaxRootAsync(cancellationToken);

            if (root == null)
            {
                this._logger.Warning?.Log("GetDataPoint: returning null we cannot find the syntax root.");

                return default;
            }

            var span1 = span.Value;
            // Converts the editor span to a Roslyn TextSpan with the same start and length; for
            // example, Start 120 and Length 30 give the range [120, 150).
            var ctSpan = new TextSpan(span1.Start, span1.Length);

            // Roslyn's FindNode requires the span to lie within the root's full span. This check
            // turns a span that no longer fits, for example after the text changed, into a logged
            // failure.
            if (!root.FullSpan.Contains( ctSpan ))
            {
                this._logger.Warning?.Log($"GetDataPoint: returning null because the span {span1} is not contained in the syntax root (span: {root.FullSpan}).");

                return default;
            }

            // FindNode returns the node whose span covers ctSpan, which is then asked for the
            // symbol it declares.
            var node = root.FindNode(ctSpan);

            var semanticModel = await document.GetSemanticModelAsync( cancellationToken );

            if (semanticModel == null)
            {
                this._logger.Warning?.Log($"GetDataPoint: returning null we cannot get the semantic model.");

                return default;
            }

            // GetDeclaredSymbol yields null when the node is not a declaration, and that case ends
            // here as a failure.
            var symbol = semanticModel.GetDeclaredSymbol(node);

            if (symbol == null)
            {
                this._logger.Warning?.Log($"GetDataPoint: returning null we cannot get the symbol.");

                return default;

            }

            // The compilation comes from the same semantic model as the symbol, so the service
            // receives a matching pair.
            return (true, codeLensService, symbol, semanticModel.Compilation);

        }

        /// <summary>
        /// Produces the short lens text. Both a failed lookup and a summary the service left null
        /// show "-" instead of empty text.
        /// </summary>
        public async Task<CodeLensDataPointDescriptor> GetDataPointSummaryAsync(CodeLensDescriptor descriptor, CodeLensDescriptorContext descriptorContext, CancellationToken cancellationToken)
        {
            var prerequisites = await this.GetPrerequisitesAsync(descriptor, descriptorContext, cancellationToken);

            if (!prerequisites.Success)
            {
                return new CodeLensDataPointDescriptor
                {
                    Description = "-"
                };
            }

            // The service reports its result by writing into this one-element array, so slot 0 is
            // read after the await.
            var summaries = new ICodeLensSummary[1];
            await prerequisites.CodeLensService.GetCodeLensSummaryAsync(prerequisites.Compilation, prerequisites.Symbol, summaries, cancellationToken);

            var summary = summaries[0];

            if (summary == null)
            {
                return new CodeLensDataPointDescriptor
                {
                    Description = "-"
                };
            }

            return new CodeLensDataPointDescriptor
            {
                Description = summary.Description,
                TooltipText = summary.TooltipText,
            };
        }

        /// <summary>
        /// Produces the expanded details pane. On a failed lookup it returns an empty descriptor.
        /// </summary>
        public async Task<CodeLensDetailsDescriptor> GetDataPointDetailsAsync( CodeLensDescriptor descriptor, CodeLensDescriptorContext descriptorContext, CancellationToken cancellationToken)
        {
            var prerequisites = await this.GetPrerequisitesAsync(descriptor, descriptorContext, cancellationToken);

            if (!prerequisites.Success)
            {
                return new CodeLensDetailsDescriptor();
            }

            var result = new ICodeLensDetails[1];
                await prerequisites.CodeLensService.GetCodeLensDetailsAsync(prerequisites.Compilation, prerequisites.Symbol, result, cancellationToken);

            // Only a result of table type is rendered. Any other result type, or a null slot,
            // falls through to the empty descriptor at the end.
            var detailsTable = result[0] as ICodeLensDetailsTable;

            if (detailsTable != null)
            {
                // Headers and entries are copied field by field into the CodeLens descriptor
                // types. Select is deferred, so each projection runs only when the consumer
                // enumerates it.
                return new CodeLensDetailsDescriptor
                {
                    Headers = detailsTable.Headers
                        .Select(h => new CodeLensDetailHeaderDescriptor
                        {
                            Width = h.Width,
                            DisplayName = h.DisplayName,
                            IsVisible = h.IsVisible,
                            UniqueName = h.UniqueName
                        }),
                    Entries = detailsTable.Entries
                        .Select(e => new CodeLensDetailEntryDescriptor
                        {
                            Fields = e.Fields
                                .Select(f => new CodeLensDetailEntryField
                                {
                                    Text = f.Text
                                }),
                            Tooltip = e.Tooltip
                        }),
                    PaneNavigationCommands = new[]
                        {
                            new CodeLensDetailPaneCommand
                            {
                                // Adds a pane command that passes the current file path as its
                                // only argument to ShowTransformedDiffCommand in the Metalama
                                // package command set.
                                CommandDisplayName = "Preview Transformed Code",
                                CommandArgs = new[] { descriptor.FilePath },
                                CommandId = new CodeLensDetailEntryCommand
                                {
                                    CommandSet = VSCommandTable.MetalamaPackageCommands.Guid,
                                    CommandId = 0x0102,
                                    CommandName = "ShowTransformedDiffCommand"
                                }
                            }
                        }
                };
            }

            // Reached when the details are not a table.
            return new CodeLensDetailsDescriptor();
        }


        /// <summary>
        /// Reports the pipes the lens should listen on for refresh notifications. The pipe of the
        /// unregistered-projects hub with a null version means the project has no locator service. A null return means the
        /// project is not in the current solution.
        /// </summary>
        public async Task<NotificationHubInfo> GetNotificationHubInfoAsync(Guid projectGuid, CancellationToken cancellationToken)
        {
            // Unlike GetPrerequisitesAsync, the project id comes straight from the Guid argument,
            // not from descriptor properties.
            var workspace = await this.WorkspaceProvider.GetFinalWorkspaceAsync(cancellationToken);
            var roslynProjectId = ProjectId.CreateFromSerialized(projectGuid);
            var project = workspace.CurrentSolution.GetProject(roslynProjectId);

            if (project == null)
            {
                this._logger.Warning?.Log("GetHubPipeNameAsync: returning null because we cannot find the project.");

                return null;
            }

            // Exactly one pipe name is added on every path that reaches here, hence the capacity
            // of 1.
            List<string> pipeNames = new(1);
            Version? version = null;

            // A project whose compiler provides IServiceHubLocator supplies its own pipe name and
            // version.
            var workbenchCodeLensHelper = await this.MetalamaServiceProvider.GetCompilerServiceAsync<IServiceHubLocator>(project, cancellationToken);
            if (workbenchCodeLensHelper != null)
            {
                pipeNames.Add( workbenchCodeLensHelper.ServiceHubInfo.PipeName);
                version = workbenchCodeLensHelper.ServiceHubInfo.Version;
            }
            else
            {
                // Without the locator, the lens uses the shared pipe for unregistered projects,
                // and version stays null.
                pipeNames.Add( UnregisteredProjectsNotificationHubService.PipeName );
            }

            return new NotificationHubInfo(pipeNames, version);
        }
    }
}
