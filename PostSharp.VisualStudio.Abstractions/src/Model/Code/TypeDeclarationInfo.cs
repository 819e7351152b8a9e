/*
 * Describes a type declaration by its full name, type name, optional namespace and owning
 * assembly. Every instance is treated as top-level: its parent is the assembly, and DeclaringType
 * and DeclaringMember are always null.
 */
using System;
using System.ComponentModel;
using JetBrains.Annotations;

namespace PostSharp.VisualStudio.Abstractions.Model.Code
{
    [Description( "TypeDeclarationInfo" )]
    public sealed class TypeDeclarationInfo : DeclarationInfo
    {
        public TypeDeclarationInfo( string fullName, [CanBeNull] string ns, string typeName, AssemblyDeclarationInfo assembly )
                : base( DeclarationKind.Type, fullName, typeName )
        {
            // A null namespace is accepted. A '<' or '>' at index 1 or later throws; for example,
            // "A<B" finds '<' at index 1.
            if ( ns != null && ns.IndexOfAny( _forbiddenCharsInNamespace ) > 0 )
            {
                throw new ArgumentOutOfRangeException( nameof(ns) );
            }

            this.Assembly = assembly;
            this.TypeName = typeName;

            this.Namespace = ns;
        }

        [NotNull]
        public string TypeName { get; private set; }

        [CanBeNull]
        public string Namespace { get; private set; }

        public override AssemblyDeclarationInfo Assembly { get; }

        /// <summary>
        /// The chain of parents goes from the type straight to its assembly.
        /// </summary>
        public override DeclarationInfo Parent => this.Assembly;

        public override TypeDeclarationInfo DeclaringType => null;

        public override MemberDeclarationInfo DeclaringMember => null;

        private static readonly char[] _forbiddenCharsInNamespace = { '<', '>' };
    }
}
