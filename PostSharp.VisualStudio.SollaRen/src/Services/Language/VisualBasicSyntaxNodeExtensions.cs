/*
 * Tells whether Visual Basic syntax spells out a constructor or a given property or event
 * accessor, by going from the statement up to its enclosing block and searching that block's
 * members or accessors by syntax kind. A statement whose parent is not such a block has no written
 * accessors, so every accessor check on it is false.
 */
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;

namespace PostSharp.VisualStudio.SollaRen.Services.Language
{
    /// <summary>
    /// Which members and accessors a Visual Basic declaration writes out; those it does not are implied.
    /// </summary>
    public static class VisualBasicSyntaxNodeExtensions
    {
        /// <summary>True if the class declares a constructor (Sub New), with or without parameters.</summary>
        public static bool HasNonDefaultConstructor( this ClassStatementSyntax node )
            => node.Parent is ClassBlockSyntax block && block.Members.OfType<ConstructorBlockSyntax>().Any();

        /// <summary>
        /// Example: for Property P As Integer with no End Property, the parent is the class block,
        /// the cast gives null and the result is false.
        /// </summary>
        public static bool HasGetter( this PropertyStatementSyntax property ) => HasAccessor( property.Parent as PropertyBlockSyntax, SyntaxKind.GetAccessorBlock );

        public static bool HasSetter( this PropertyStatementSyntax property ) => HasAccessor( property.Parent as PropertyBlockSyntax, SyntaxKind.SetAccessorBlock );

        public static bool HasAdder( this EventStatementSyntax @event ) => HasAccessor( @event.Parent as EventBlockSyntax, SyntaxKind.AddHandlerAccessorBlock );

        public static bool HasRemover( this EventStatementSyntax @event ) => HasAccessor( @event.Parent as EventBlockSyntax, SyntaxKind.RemoveHandlerAccessorBlock );

        public static bool HasRaiser( this EventStatementSyntax @event ) => HasAccessor( @event.Parent as EventBlockSyntax, SyntaxKind.RaiseEventAccessorBlock );

        /// <summary>
        /// A null block means the statement stands alone, so false; otherwise any one accessor of
        /// the kind is enough.
        /// </summary>
        private static bool HasAccessor( PropertyBlockSyntax? block, SyntaxKind kind ) => block != null && block.Accessors.Any( a => a.IsKind( kind ) );

        private static bool HasAccessor( EventBlockSyntax? block, SyntaxKind kind ) => block != null && block.Accessors.Any( a => a.IsKind( kind ) );
    }
}
