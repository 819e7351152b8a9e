/*
 * Base for members whose parameters are held as strings; a null array behaves as an empty one.
 */
#nullable disable
using System;

namespace PostSharp.VisualStudio.Abstractions.Model.Code
{
    public abstract class ParametrizedMemberDeclaration : MemberDeclarationInfo
    {
        private static readonly string[] _emptyParameterArray = Array.Empty<string>();
        private readonly string[] _parameters;

        protected ParametrizedMemberDeclaration(DeclarationKind kind, string fullName, string memberName, string interfaceName, string[] parameters, TypeDeclarationInfo declaringType)
            : base( kind, fullName, memberName, interfaceName, declaringType )
        {
            this._parameters = parameters;
        }

        /// <summary>
        /// Zero when the array is null.
        /// </summary>
        public int ParameterCount => this._parameters?.Length ?? 0;

        public string[] GetParameters()
        {
            if ( this._parameters != null )
                return (string[])this._parameters.Clone();

            return _emptyParameterArray;
        }
    }
}
