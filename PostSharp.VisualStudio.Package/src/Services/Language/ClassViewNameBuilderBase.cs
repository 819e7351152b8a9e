/*
 * Builds the display name of a code declaration by appending it to a caller-supplied
 * StringBuilder. The public entry point switches on the declaration kind and casts to a typed
 * overload. Member overloads first render their container (declaring type, parent method or parent
 * member), then a dot and the member's own name. Type names, explicit-interface prefixes and
 * parameter types all pass through one tokenizer, which applies aliases, namespace hiding and
 * comma spacing according to the option flags. Subclasses supply the alias table, the
 * backing-field pattern, accessor names and the constructor and operator formats.
 */
using System;
using System.Collections.Immutable;
using System.Text;
using System.Text.RegularExpressions;
using PostSharp.Patterns.Model;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Abstractions.Services.Language;
using PostSharp.VisualStudio.Abstractions.Utils;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Package.Services.Language
{
    [Immutable]
    abstract class ClassViewNameBuilderBase
    {
        // We split the className by any of one delimiters. Example: Console.System<int.MaxValue!>[]*&
        private static readonly char[] _typeNameTokens = new[] { ',', '<', '>', ' ', '[', ']', '*', '&', '?' };
        /// <summary>
        /// Passed as the bracket pair for parameter lists: element 0 is written before the
        /// parameters and element 1 after them.
        /// </summary>
        protected static readonly char[] Parenthesis = new[] { '(', ')' };

        protected  abstract ImmutableDictionary<OperatorSemantic, string> OperatorsSemanticToSymbol { get; }
        /// <summary>
        /// Looked up with the exact text of a whole name part, so a key such as "System.Int32"
        /// matches only that complete token and never a fragment of a longer name.
        /// </summary>
        protected abstract ImmutableDictionary<string, string> DirectTypeAliases { get; }
        /// <summary>
        /// Must define a named group "property", because field formatting reads that group whenever
        /// the pattern matches a field name.
        /// </summary>
        protected abstract Regex PropertyBackingFieldRegex { get; }

        protected abstract void BuildClassViewName( StringBuilder stringBuilder,
                                                    ConstructorDeclarationInfo constructor, 
                                                    ClassViewNameOptions options );

        protected abstract string GetAccessorName(AccessorDeclarationInfo accessor);

        protected abstract void BuildClassViewName(StringBuilder stringBuilder,
                                                    OperatorDeclarationInfo @operator, 
                                                    ClassViewNameOptions options);

        /// <summary>
        /// Each case must cast to the type matching the kind, because the cast's static type picks
        /// the overload; kinds without a case fall back to the declaration's FullName, unformatted.
        /// </summary>
        virtual public void BuildClassViewName( StringBuilder stringBuilder,
                                                DeclarationInfo declaration, 
                                                ClassViewNameOptions options )
        {
            // Find the appropriate method.
            switch ( declaration.Kind )
            {
                case DeclarationKind.Accessor:
                    this.BuildClassViewName( stringBuilder, (AccessorDeclarationInfo) declaration, options );
                    break;

                case DeclarationKind.Constructor:
                    this.BuildClassViewName( stringBuilder, (ConstructorDeclarationInfo) declaration, options );
                    break;

                case DeclarationKind.Property:
                    this.BuildClassViewName( stringBuilder, (PropertyDeclarationInfo) declaration, options );
                    break;

                case DeclarationKind.Event:
                    this.BuildClassViewName( stringBuilder, (EventDeclarationInfo) declaration, options );
                    break;

                case DeclarationKind.Method:
                    this.BuildClassViewName( stringBuilder, (MethodDeclarationInfo) declaration, options );
                    break;

                case DeclarationKind.Type:
                    this.BuildClassViewName( stringBuilder, (TypeDeclarationInfo) declaration, options );
                    break;

                case DeclarationKind.Field:
                    this.BuildClassViewName( stringBuilder, (FieldDeclarationInfo) declaration, options );
                    break;

                case DeclarationKind.Parameter:
                    this.BuildClassViewName( stringBuilder, (ParameterDeclarationInfo) declaration, options );
                    break;

                case DeclarationKind.Operator:
                    this.BuildClassViewName( stringBuilder, (OperatorDeclarationInfo) declaration, options );
                    break;

                default:
                    stringBuilder.Append( declaration.FullName );
                    break;
            }
        }

        private void BuildClassViewName(StringBuilder stringBuilder, ParameterDeclarationInfo parameter,
                                        ClassViewNameOptions options)
        {
            // Casting the parent back to DeclarationInfo sends it through the kind switch, so the
            // method is formatted in full before ".name" is added, for example "Ns.C.M(int).x".
            this.BuildClassViewName(stringBuilder, (DeclarationInfo) parameter.ParentMethod, options);
            stringBuilder.Append('.');
            stringBuilder.Append(parameter.ParameterName);
        }

        private void BuildClassViewName(
            StringBuilder stringBuilder,
            AccessorDeclarationInfo accessor,
            ClassViewNameOptions options )
        {
            // The parent property or event is formatted first, then the subclass-specific accessor
            // name is added after a dot.
            this.BuildClassViewName( stringBuilder, (DeclarationInfo) accessor.ParentMember, options );
            stringBuilder.Append( '.' );
            stringBuilder.Append(this.GetAccessorName(accessor));
        }

        protected virtual void BuildClassViewName(
            StringBuilder stringBuilder,
            PropertyDeclarationInfo property,
            ClassViewNameOptions options )
        {
            this.BuildClassViewName( stringBuilder, property.DeclaringType, options);
            stringBuilder.Append( '.' );
            this.BuildClassViewMemberName( stringBuilder, property.MemberName, property.InterfaceName, options );
            // A property with no parameters gets no brackets unless the caller set
            // WriteParametersAlways; an indexer gets its parameter types, such as "Item(int)".
            this.BuildClassViewParameterName( stringBuilder, property.GetParameters(), options, Parenthesis );
        }

        private void BuildClassViewName(
            StringBuilder stringBuilder,
            EventDeclarationInfo @event,
            ClassViewNameOptions options )
        {
            // Events never get a parameter list, only the optional interface prefix and the member
            // name.
            this.BuildClassViewName( stringBuilder, @event.DeclaringType, options );
            stringBuilder.Append( '.' );
            this.BuildClassViewMemberName( stringBuilder, @event.MemberName, @event.InterfaceName, options );
        }

        protected virtual void BuildClassViewName(
            StringBuilder stringBuilder,
            MethodDeclarationInfo method,
            ClassViewNameOptions options )
        {
            this.BuildClassViewName( stringBuilder, method.DeclaringType, options);
            stringBuilder.Append( '.' );
            string memberName = method.MemberName;
            if ( (options & ClassViewNameOptions.PrependSpacesAfterCommasInMemberName) != 0 )
            {
                // Only commas inside the member name itself are affected, e.g. "M<T,U>" becomes
                // "M<T, U>"; parameter lists are spaced separately.
                memberName = memberName.Replace( ",", ", " );
            }

            this.BuildClassViewMemberName( stringBuilder, memberName, method.InterfaceName, options );
            // WriteParametersAlways is added so that a method with no parameters still shows "()";
            // HideParameters still suppresses the list entirely.
            this.BuildClassViewParameterName( 
                stringBuilder, 
                method.GetParameters(), 
                options | ClassViewNameOptions.WriteParametersAlways, 
                Parenthesis );
        }

        protected void BuildClassViewName(
            StringBuilder stringBuilder,
            TypeDeclarationInfo type,
            ClassViewNameOptions options )
        {
            this.BuildClassViewTypeName(stringBuilder, type.FullName, options, this.DirectTypeAliases);
        }

        private void BuildClassViewName(
            StringBuilder stringBuilder,
            FieldDeclarationInfo field,
            ClassViewNameOptions options )
        {
            this.BuildClassViewName( stringBuilder, field.DeclaringType, options );
            stringBuilder.Append( '.' );
            Match match = this.PropertyBackingFieldRegex.Match( field.MemberName );
            // When the pattern matches, the field is shown under the captured property name
            // instead of its own member name.
            stringBuilder.Append( match.Success ? match.Groups["property"].Value : field.MemberName );
        }

        /// <summary>
        /// Formats a type name according to the PostSharp C# or VB syntax.
        /// </summary>
        protected void BuildClassViewTypeName( StringBuilder stringBuilder, string typeName , ClassViewNameOptions options, ImmutableDictionary<string, string> typeAliases )
        {
            
            // Walks the name as parts separated by delimiters. With no flags and "System.String"
            // aliased to "string", "List<System.String, X>" gives "List", "<", "string", ",", then
            // a skipped space, "X", ">", producing "List<string,X>".
            int tokenIndex = 0;
            int typeNamePartFirstIndex = 0;
            string namespacePart = null;
            string shortNamePart = null;

            while( tokenIndex < typeName.Length )
            {
                char separator;
                tokenIndex = typeName.IndexOfAny( _typeNameTokens, tokenIndex );
                // No delimiter is left, so the rest of the name is the final part and the '\0'
                // sentinel marks that no separator follows.
                if ( tokenIndex < 0 )
                {
                    tokenIndex = typeName.Length;
                    separator = '\0';
                }
                else
                {
                    separator = typeName[tokenIndex];
                }

                // Trim trailing spaces.
                if (!(separator == ' ' && tokenIndex == typeNamePartFirstIndex && ((options & ClassViewNameOptions.LeaveSpacesAfterCommas) == 0)))
                {
                    string namePart = typeName.Substring(typeNamePartFirstIndex, tokenIndex - typeNamePartFirstIndex);
                    bool isDone = false;

                    string alias;
                    // Alias substitution applies to the whole part only, and PreferComplexNames
                    // disables it.
                    if ((options & ClassViewNameOptions.PreferComplexNames) == 0
                        && typeAliases.TryGetValue(namePart, out alias))
                    {
                        stringBuilder.Append(alias);
                        isDone = true;
                    }

                    if (!isDone)
                    {
                        if ((options & ClassViewNameOptions.HideNamespaces) == 0)
                        {
                            stringBuilder.Append(namePart);
                        }
                        else
                        {
                            // Namespaces are stripped per part, so generic arguments lose their
                            // namespaces as well as the outer type.
                            NameUtils.SplitDottedName(namePart, out namespacePart, out shortNamePart);
                            stringBuilder.Append(shortNamePart);
                        }    
                    }
                    

                    // Set the type separator.
                    if (separator == ',' && (options & ClassViewNameOptions.PrependSpacesAfterCommas) != 0)
                    {
                        // Any original space after the comma is dropped by the skip above, so this
                        // yields exactly one space.
                        stringBuilder.Append(", ");
                    }
                    else if (separator != '\0' && (separator != ' ' || (options & ClassViewNameOptions.LeaveSpacesAfterCommas) != 0))
                    {
                        // Spaces are written back only with LeaveSpacesAfterCommas; every other
                        // delimiter is kept as is.
                        stringBuilder.Append(separator);
                    }
                }

                // Steps past the delimiter; when the delimiter is the last character, the index
                // reaches the length and the loop ends without an empty trailing part.
                ++tokenIndex;
                typeNamePartFirstIndex = tokenIndex;
            }
        }

        /// <summary>
        /// Writes nothing for a null array, for an empty array without WriteParametersAlways, or
        /// whenever HideParameters is set. Otherwise each parameter type is formatted by the
        /// tokenizer and the types are joined with ", " regardless of the comma-spacing flags.
        /// </summary>
        protected void BuildClassViewParameterName( 
            StringBuilder stringBuilder, string[] parameters, ClassViewNameOptions options, char[] parenthesis )
        {
            // Process the parameters.
            if ( parameters == null || 
                 (parameters.Length == 0 && (options & ClassViewNameOptions.WriteParametersAlways) == 0) ||
                 (options & ClassViewNameOptions.HideParameters) != 0 )
            {
                return;
            }

            stringBuilder.Append( parenthesis[0] );
            for ( int i = 0; i < parameters.Length; i++ )
            {
                if ( i > 0 )
                {
                    stringBuilder.Append( ", " );
                }

                this.BuildClassViewTypeName( stringBuilder, parameters[i], options, this.DirectTypeAliases);
            }

            stringBuilder.Append( parenthesis[1] );
        }

        private void BuildClassViewMemberName( StringBuilder stringBuilder, string memberName, string interfaceName, ClassViewNameOptions options )
        {
            // Process the full namespace.
            if ( (options & ClassViewNameOptions.HideExplicitInterface) == 0 && !string.IsNullOrEmpty(interfaceName))
            {
                // The interface name goes through the same type formatting, so aliases and
                // namespace hiding apply to the explicit-implementation prefix too, e.g.
                // "IDisposable.Dispose".
                this.BuildClassViewTypeName( stringBuilder, interfaceName, options, this.DirectTypeAliases);
                stringBuilder.Append( '.' );
            }

            stringBuilder.Append( memberName  );
        }

    }
}
