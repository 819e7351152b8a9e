/*
 * Models one aspect applied to one declaration, with one object serving as the aspect instance,
 * its sole target and an aspect reference. The constructor uses the target declaration as both
 * defining location and target, and stores the transformations as given.
 */
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Abstractions.Services.AspectFramework;
using System.Collections.Generic;

namespace PostSharp.VisualStudio.Metalama.AspectExplorer;

internal class AspectInstance : IAspectInstance, IAspectTarget, IAspectReference
{
    public AspectInstance(
        DeclarationInfo aspectDeclaration,
        DeclarationInfo targetDeclaration,
        IEnumerable<IAspectTransformation> transformations )
    {
        this.AdviceDeclaration = aspectDeclaration;
        this.DefinedOn = targetDeclaration;
        this.TargetDeclaration = targetDeclaration;
        this.Transformations = transformations;
        // A one-element array pointing back at this object, since it is its own target.
        this.Targets = new IAspectTarget[] { this };
    }

    public DeclarationInfo AdviceDeclaration { get; }

    public DeclarationInfo TargetDeclaration { get; }

    public ICodeLocation DefinedOn { get; }

    public IEnumerable<IAspectTarget> Targets { get; }

    public IEnumerable<IAspectTransformation> Transformations { get; }

    bool IAspectReference.IsTransformation => true;

    string? IAspectReference.Semantic => null;

    int IAspectReference.LinesOfCodeAvoided => -1;
}
