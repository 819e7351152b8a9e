/*
 * Base for named declarations that sit in a parent chain and track lines of code avoided, passing
 * each increment up through their parents. Two declarations are equal when their full names match
 * ignoring case and their assemblies are equal. The hash code is computed once and cached.
 */
#nullable disable
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using System;
using PostSharp.Patterns.Contracts;

namespace PostSharp.VisualStudio.Abstractions.Model.Code
{
    public abstract class DeclarationInfo : IEquatable<DeclarationInfo>, IDeclaration, ICodeLocation
    {
        private int _hashCode;

        public abstract TypeDeclarationInfo DeclaringType { get; }

        public abstract MemberDeclarationInfo DeclaringMember { get; }

        public abstract AssemblyDeclarationInfo Assembly { get; }

        public abstract DeclarationInfo Parent { get; }

        protected DeclarationInfo(DeclarationKind kind, [Required] string fullName, [Required] string name)
        {
            this.Name = name;
            this.FullName = fullName;
            this.Kind = kind;
        }

        public int TotalLinesOfCodeAvoided { get; protected set; }

        public virtual void IncrementTotalLinesOfCodeAvoided( int value )
        {
            this.TotalLinesOfCodeAvoided += value;

            // Recurses upward, so adding 5 on a member also adds 5 to its declaring type, and so
            // on until a Parent is null.
            this.Parent?.IncrementTotalLinesOfCodeAvoided( value );
        }

        public string Name { get; }

        public string FullName { get; }

        public DeclarationKind Kind { get; }

        public virtual bool Equals( DeclarationInfo other )
        {
            if (ReferenceEquals(this, other))
                return true;

            if ( other == null || !String.Equals( this.FullName, other.FullName, StringComparison.OrdinalIgnoreCase ) )
                return false;

            // An assembly compares by full name only; any other declaration also needs equal
            // assemblies, which keeps same-named declarations in different assemblies apart.
            if ( !ReferenceEquals( this, this.Assembly ) && !Assembly.Equals( other.Assembly ))
                return false;


            return true;
        }

        public override string ToString()
        {
            return this.FullName;
        }

        public override bool Equals( object obj )
        {
            return this.Equals( obj as DeclarationInfo );
        }

        public override int GetHashCode()
        {
            if ( this._hashCode == 0 )
            {
                // An assembly is its own Assembly, as in Equals, so it hashes by its name alone.
                this._hashCode = this.FullName.GetHashCode() + ( ReferenceEquals( this, this.Assembly ) ? 0 : this.Assembly.GetHashCode() );
                // Zero marks an empty cache, so a computed zero is stored as -1 and not recomputed
                // on every call.
                if ( this._hashCode == 0 )
                    this._hashCode = -1;
            }

            return this._hashCode;
        }
    }
}
