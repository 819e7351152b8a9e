#nullable disable
namespace PostSharp.VisualStudio.Abstractions.Model.Code
{
    /// <summary>
    /// A namespace of an assembly; its parent is the assembly.
    /// </summary>
    public sealed class NamespaceDeclarationInfo : DeclarationInfo
    {
        public NamespaceDeclarationInfo( string name, AssemblyDeclarationInfo assembly )
            : base( DeclarationKind.Namespace, name, name )
        {
            this.Assembly = assembly;
        }

        public override AssemblyDeclarationInfo Assembly { get; }

        public override DeclarationInfo Parent => this.Assembly;

        public override TypeDeclarationInfo DeclaringType => null;

        public override MemberDeclarationInfo DeclaringMember => null;
    }

    /// <summary>
    /// Something an aspect does to a declaration, as code elements, CodeLens and the aspect explorer show it.
    /// </summary>
    public interface IAspectReference
    {
        DeclarationInfo TargetDeclaration { get; }

        /// <summary>The aspect class or advice that made the reference.</summary>
        DeclarationInfo AdviceDeclaration { get; }

        bool IsTransformation { get; }

        string Semantic { get; }

        int LinesOfCodeAvoided { get; }
    }
}
