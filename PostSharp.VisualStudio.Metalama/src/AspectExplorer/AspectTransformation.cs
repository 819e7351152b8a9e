/*
 * Holds one transformation that an aspect class makes on a target declaration, with its
 * description and the command that carries it out, all set once in the constructor and read-only
 * afterward.
 */
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Abstractions.Services;
using PostSharp.VisualStudio.Abstractions.Services.AspectFramework;

namespace PostSharp.VisualStudio.Metalama.AspectExplorer;

internal class AspectTransformation : IAspectTransformation
{
    /// <summary>
    /// Values are stored as given, with no checks for null or an empty description.
    /// </summary>
    public AspectTransformation(
        DeclarationInfo targetDeclaration,
        TypeDeclarationInfo aspectClass,
        string description,
        ITransformationCommand command )
    {
        this.TargetDeclaration = targetDeclaration;
        this.AspectClass = aspectClass;
        this.Description = description;
        this.Command = command;
    }

    public DeclarationInfo TargetDeclaration { get; }

    public TypeDeclarationInfo AspectClass { get; }

    public string Description { get; }

    public ITransformationCommand? Command { get; }
}
