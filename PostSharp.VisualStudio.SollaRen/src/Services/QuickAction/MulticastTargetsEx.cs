/*
 * Extends PostSharp's MulticastTargets with three extra bit values used as pseudo-targets. It adds
 * a way to visit each set bit of a target mask one at a time. It also maps a code element's
 * declaration kind to the single target flag that stands for it.
 */
using PostSharp.Extensibility;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using System;
using PostSharp.VisualStudio.Abstractions.Services.Language;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction
{
    public static class MulticastTargetsEx
    {
        /// <summary>
        /// Pseudo-target for namespaces, placed on bit 14 next to the other added bits 15 and 16.
        /// </summary>
        public const MulticastTargets Namespace = (MulticastTargets) ( 1 << 14 );

        /// <summary>The pseudo-targets of the contexts made from an expression and from a symbol of a file.</summary>
        public const MulticastTargets Expression = (MulticastTargets) ( 1 << 15 );

        public const MulticastTargets FileSymbol = (MulticastTargets) ( 1 << 16 );
        
        /// <summary>
        /// Calls action once for each set bit, testing all 32 bit positions from lowest to highest.
        /// So a mask with two flags gives two calls, lower bit first, and a zero mask gives none.
        /// </summary>
        public static void EnumerateTargets( this MulticastTargets targets, Action<MulticastTargets> action )
        {
            for ( var i = 0; i < 32; i++ )
            {
                // At i = 31 the shift gives the int sign bit, so the top flag is still reached
                // through the cast.
                var target = (MulticastTargets) ( 1 << i );
                if ( ( targets & target ) != default )
                {
                    action( target );
                }
            }
        }
        
        /// <summary>
        /// Returns exactly one flag, or zero when the element has no matching target. A zero result
        /// makes EnumerateTargets call its action nothing.
        /// </summary>
        public static MulticastTargets GetMulticastTargets( this ICodeElement codeElement )
        {
            switch ( codeElement.DeclarationKind )
            {
                case DeclarationKind.Assembly:
                    return MulticastTargets.Assembly;
                case DeclarationKind.Method:
                    return MulticastTargets.Method;
                case DeclarationKind.Field:
                    return MulticastTargets.Field;
                case DeclarationKind.Property:
                    return MulticastTargets.Property;
                case DeclarationKind.Event:
                    return MulticastTargets.Event;
                // Only classes and structs map to a target here; any other type kind falls through
                // to the zero result.
                case DeclarationKind.Type:
                    
                    if ( codeElement.TypeKind == TypeKind.Class ) return MulticastTargets.Class;

                    if ( codeElement.TypeKind == TypeKind.Struct ) return MulticastTargets.Struct;

                    break;
                
                // Only static constructors get a target; an instance constructor falls through and
                // returns zero.
                case DeclarationKind.Constructor:
                    if ( codeElement.IsStatic ) return MulticastTargets.StaticConstructor;

                    break;
                case DeclarationKind.Parameter:
                    return MulticastTargets.Parameter;
            }

            return default;
        }
    }
}
