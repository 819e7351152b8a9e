/*
 * Models an accessor as a method tied to its owning member, so lines of code avoided are counted
 * on the accessor and then on that member.
 */
#nullable disable

namespace PostSharp.VisualStudio.Abstractions.Model.Code
{
    public class AccessorDeclarationInfo : MethodDeclarationInfo
    {
        public AccessorDeclarationInfo( string fullName, string methodName, string interfaceName, string[] parameters, MemberDeclarationInfo parentMember, TypeDeclarationInfo declaringType, AccessorSemantic semantic )
            : base( DeclarationKind.Accessor, fullName, methodName, interfaceName, parameters, declaringType )
        {
            this.Semantic = semantic;
            this.ParentMember = parentMember;
        }

        public MemberDeclarationInfo ParentMember { get; private set; }

        public AccessorSemantic Semantic { get; private set; }

        public override void IncrementTotalLinesOfCodeAvoided( int value )
        {
            this.TotalLinesOfCodeAvoided += value;
            // Goes to the owning member instead of following the base Parent chain; the member
            // then forwards to its declaring type, so the type counts the value once.
            this.ParentMember.IncrementTotalLinesOfCodeAvoided( value );
        }
    }
}
