#nullable disable
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;

namespace PostSharp.VisualStudio.Abstractions.Model.Code
{
    /// <summary>
    /// An assembly: the root of its declarations, built by the project target <see cref="ProjectId"/>
    /// when that project is in the solution.
    /// </summary>
    public sealed class AssemblyDeclarationInfo : DeclarationInfo
    {
        public AssemblyDeclarationInfo( string name, PsProjectTargetId projectId )
            : base( DeclarationKind.Assembly, name, name )
        {
            this.ProjectId = projectId;
        }

        public PsProjectTargetId ProjectId { get; }

        public override AssemblyDeclarationInfo Assembly => this;

        public override DeclarationInfo Parent => null;

        public override TypeDeclarationInfo DeclaringType => null;

        public override MemberDeclarationInfo DeclaringMember => null;
    }
}
