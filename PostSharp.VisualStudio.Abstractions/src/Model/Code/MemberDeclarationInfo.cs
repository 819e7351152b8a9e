/*
 * Base for members of a type: it keeps the declaring type, reports it as both parent and declaring
 * type, and takes the assembly from it.
 */
#nullable disable

namespace PostSharp.VisualStudio.Abstractions.Model.Code
{
    public abstract class MemberDeclarationInfo : DeclarationInfo
    {
        private readonly TypeDeclarationInfo _declaringType;

        protected MemberDeclarationInfo( DeclarationKind kind, string fullName, string memberName, string interfaceName, TypeDeclarationInfo declaringType )
            : base( kind, fullName, memberName )
        {
            this._declaringType = declaringType;
            this.MemberName = memberName;
            this.InterfaceName = interfaceName;
        }

        public string MemberName { get; private set; }

        public string InterfaceName { get; private set; }

        /// <summary>
        /// Assembly, and so Equals and GetHashCode, read through the declaring type, so a member
        /// needs one before it is compared or hashed.
        /// </summary>
        public override AssemblyDeclarationInfo Assembly => this._declaringType.Assembly;

        public override DeclarationInfo Parent => this._declaringType;

        public override TypeDeclarationInfo DeclaringType => this._declaringType;

        public override MemberDeclarationInfo DeclaringMember => null;
    }
}
