/*
 * Describes one previewable transformation of a declaration. The transformed file path serves as
 * its key. The description reads "Open name." for a new file or "Diff name." otherwise. Execution
 * hands the stored project and path to the preview menu command.
 */
using PostSharp.Aspects;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Abstractions.Services;
using PostSharp.VisualStudio.Metalama.Preview;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;

namespace PostSharp.VisualStudio.Metalama.AspectExplorer;

[Immutable]
internal class TransformationPreviewCommand : ITransformationCommand
{
    public DeclarationInfo TransformedDeclaration => this.transformedDeclaration;

    public string Key => this.transformedFilePath;

    public string Description
    {
        get
        {
            // A new file has no earlier text to compare with, so it is opened rather than diffed.
            var command = this.isNewFile ? "Open" : "Diff";
            // Only the file name is shown, e.g. a key ending in Foo.cs on an existing file yields
            // "Diff Foo.cs.".
            var filename = System.IO.Path.GetFileName(this.Key);
            return $"{command} {filename}.";
        }
    }

    public Task ExecuteAsync()
    {
        // Passes the application-closing token so the preview can be cancelled on shutdown.
        return this.openPreviewMenuCommand.ExecuteAsync(this.project, this.Key, PostSharp.Settings.ApplicationClosingCancellation.Token);
    }

    private readonly DeclarationInfo transformedDeclaration;
    private readonly string transformedFilePath;
    private readonly bool isNewFile;
    private readonly OpenPreviewMenuCommand openPreviewMenuCommand;
    private readonly Project project;

    /// <summary>
    /// Every field is set once here.
    /// </summary>
    internal TransformationPreviewCommand(
        DeclarationInfo transformedDeclaration,
        string transformedFilePath,
        bool isNewFile,
        OpenPreviewMenuCommand openPreviewMenuCommand,
        Project project)
    {
        this.transformedDeclaration = transformedDeclaration;
        this.transformedFilePath = transformedFilePath;
        this.isNewFile = isNewFile;
        this.openPreviewMenuCommand = openPreviewMenuCommand;
        this.project = project;
    }
}
