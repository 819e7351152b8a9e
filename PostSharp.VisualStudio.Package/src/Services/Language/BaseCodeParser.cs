using System;
using System.Collections.Generic;
using System.Linq;
using PostSharp.VisualStudio.Abstractions.Model.Code;

namespace PostSharp.VisualStudio.Package.Services.Language
{
    /// <summary>
    /// Gives the text buffer range of the name of a code-model element.
    /// </summary>
    public interface ICodeLocator
    {
        TextBufferRange? GetCodeLocation( EnvDTE.CodeElement codeElement );
    }

    /// <summary>
    /// Finds the name token in the header text of a declaration. The header starts at the given line and
    /// column (as the code model counts them, from 1); the tokens found carry their own line and column.
    /// </summary>
    public class BaseCodeParser
    {
        private static IEnumerable<TextToken> Tokenize( string text, int line, int column )
        {
            var i = 0;

            while ( i < text.Length )
            {
                var c = text[i];

                if ( c == '\n' )
                {
                    line++;
                    column = 1;
                    i++;
                }
                else if ( char.IsWhiteSpace( c ) )
                {
                    column++;
                    i++;
                }
                else
                {
                    var length = char.IsLetterOrDigit( c ) || c == '_' || c == '@'
                        ? text.Skip( i ).TakeWhile( x => char.IsLetterOrDigit( x ) || x == '_' || x == '@' ).Count()
                        : c == '=' && i + 1 < text.Length && text[i + 1] == '>' ? 2 : 1;

                    yield return new TextToken( text.Substring( i, length ), line, column );
                    column += length;
                    i += length;
                }
            }
        }

        private static bool IsIdentifier( TextToken token ) => char.IsLetter( token.Text[0] ) || token.Text[0] == '_' || token.Text[0] == '@';

        /// <summary>The identifier before the parameter list (and before its type parameters, if any).</summary>
        public virtual TextToken? GetMethodName( string header, int line, int column )
        {
            TextToken? name = null;
            var depth = 0;

            foreach ( var token in Tokenize( header, line, column ) )
            {
                switch ( token.Text )
                {
                    case "<":
                        depth++;
                        break;

                    case ">":
                        depth--;
                        break;

                    case "(" when depth == 0:
                        return name;

                    default:
                        if ( depth == 0 && IsIdentifier( token ) )
                        {
                            name = token;
                        }

                        break;
                }
            }

            return name;
        }

        /// <summary>The last identifier before the body or the initializer of a property or event.</summary>
        public virtual TextToken? GetPropertyName( string header, int line, int column )
            => Tokenize( header, line, column )
                .TakeWhile( t => t.Text is not ("{" or "=>" or "=" or "(") )
                .LastOrDefault( IsIdentifier );

        /// <summary>The keyword that names an indexer, or the property name when there is none.</summary>
        public virtual TextToken? GetIndexerName( string header, int line, int column )
            => Tokenize( header, line, column ).FirstOrDefault( t => t.Text == "this" )
               ?? this.GetPropertyName( header, line, column );

        public virtual TextToken? GetOperatorKeyword( string header, int line, int column )
            => Tokenize( header, line, column ).FirstOrDefault( t => string.Equals( t.Text, "operator", StringComparison.OrdinalIgnoreCase ) );

        /// <summary>The last word of the header, such as the keyword of an accessor.</summary>
        public virtual TextToken? GetLastKeyword( string header, int line, int column )
            => Tokenize( header, line, column ).LastOrDefault( IsIdentifier );
    }
}
