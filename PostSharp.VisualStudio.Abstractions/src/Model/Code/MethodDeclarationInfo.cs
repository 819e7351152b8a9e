/*
 * Concrete method declaration that adds nothing to its base; the kind passed in lets subclasses
 * such as AccessorDeclarationInfo reuse it for other kinds.
 */
#nullable disable
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Abstractions.Model.Code
{
    public class MethodDeclarationInfo : ParametrizedMemberDeclaration
    {
        public MethodDeclarationInfo(DeclarationKind kind, string fullName, string memberName, string interfaceName, string[] parameters, TypeDeclarationInfo declaringType)
            : base( kind, fullName, memberName, interfaceName, parameters, declaringType )
        {
        }
    }
}
