/*
 * Callbacks for visiting code elements, with hidden elements reported through their parent element
 * and that parent's locator; each returns a bool.
 */
using System;

namespace PostSharp.VisualStudio.Package.Services.Language
{
    public interface ICodeElementVisitor
    {
        bool VisitCodeElement (String codeElementName, EnvDTE.CodeElement codeElement, String semantic, ICodeLocator codeLocator);
        bool VisitHiddenCodeElement (String codeElementName, String parentCodeElementName, EnvDTE.CodeElement parentCodeElement, ICodeLocator parentCodeLocator, String semantic, String codeElementDisplayName);

    }
}
