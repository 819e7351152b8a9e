/*
 * Turns textual declaration identifiers such as "M:[Asm]Ns.Type::Method(System.Int32)" into
 * DeclarationInfo objects for assemblies, types, methods, constructors, operators, accessors,
 * properties, events, fields and parameters. ParseDeclaration reads the one-letter kind before the
 * first colon and sends the rest to a kind-specific parser. The kind-specific parsers share
 * ParseMember, ParseParametrizedMember, ParseAssemblyName and Normalize to split off the assembly
 * qualifier, declaring type, interface prefix and parameter list. Every result is memoized in one
 * dictionary keyed by kind and string, and the names are interned in a shared NameTable.
 * Subclasses must call Initialize and CreateCache before any parse, because the parsers read both
 * the project and the cache.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using System.Xml;
using PostSharp.Aspects;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.Abstractions.Utils;

namespace PostSharp.VisualStudio.SollaRen.DataSources;

/// <summary>
/// Marked thread-unsafe because every parse reads and writes the shared _parseCache, so an instance
/// must not serve concurrent callers. A subclass supplies the error location and the default
/// assembly, and can rewrite input strings through ResolveDeclarationString.
/// </summary>
[ThreadUnsafe]
internal abstract class DeclarationParser
{
    /// <summary>
    /// Characters that ParseParametrizedMember stops at while scanning a parameter list. '(' is
    /// absent because the scan begins just after the opening parenthesis.
    /// </summary>
    private static readonly char[] _parseMethodParameterTokens = new[] { '[', ']', ',', '<', '>', ')' };

    [Reference]
    private IProjectTargetInfo _project;

    /// <summary>
    /// One dictionary for every declaration kind. CacheKey carries the kind, so the same string
    /// cached as a type and as a property gives two separate entries. The field is null until
    /// CreateCache runs and again after ClearCache.
    /// </summary>
    [Child( ItemsRelationship = RelationshipKind.Reference )]
    private AdvisableDictionary<CacheKey, DeclarationInfo> _parseCache;

    /// <summary>
    /// Maps method-name prefixes such as "get_" to accessor semantics; ParseMethod strips the
    /// matched prefix to find the owning property or event name.
    /// </summary>
    private static readonly ImmutableDictionary<string, AccessorSemantic> _accessors;
    private static readonly ImmutableDictionary<string, OperatorSemantic> _operators;

    [Reference]
    private readonly NameTable _nameTable;

    /// <summary>
    /// Together these match backing-field names of the form "&lt;Name&gt;k__BackingField"; see
    /// GetAutomaticPropertyName.
    /// </summary>
    private const string _backingFieldPrefix = "<";
    private const string _backingFieldSuffix = ">k__BackingField";

    protected DeclarationParser( NameTable codeModelNameTable )
    {
        this._nameTable = codeModelNameTable;
    }

    /// <summary>
    /// Used only to build FormatException messages, so a subclass can report the file or element
    /// being read.
    /// </summary>
    protected abstract string GetCurrentLocation();

    /// <summary>
    /// Supplies the assembly when a name has no leading "[Assembly]" qualifier; ParseAssemblyName
    /// calls it for every unqualified name.
    /// </summary>
    protected abstract string GetDefaultAssemblyName();

    protected void Initialize( IProjectTargetInfo project )
    {
        this._project = project;
    }

    static DeclarationParser()
    {
        // Builds both lookup tables once per process. Because the tables are immutable, every
        // instance can share them without locking.
        _accessors = ( from pair in new[]
                       {
                           new { Key = "get_", Value = AccessorSemantic.PropertyGet },
                           new { Key = "set_", Value = AccessorSemantic.PropertySet },
                           new { Key = "add_", Value = AccessorSemantic.EventAdd },
                           new { Key = "remove_", Value = AccessorSemantic.EventRemove },
                           new { Key = "raise_", Value = AccessorSemantic.EventRaise }
                       }
                       select pair ).ToImmutableDictionary( pair => pair.Key, pair => pair.Value );

        var builder = ImmutableDictionary.CreateBuilder<string, OperatorSemantic>();

        // The operator table is keyed by each OperatorSemantic member's name. An "op_X" method is
        // classified only when X equals one of those names exactly.
        foreach ( var operatorSemantic in (OperatorSemantic[]) Enum.GetValues( typeof(OperatorSemantic) ) )
        {
            builder.Add( operatorSemantic.ToString(), operatorSemantic );
        }

        _operators = builder.ToImmutable();
    }

    /// <summary>
    /// Override hook. Returning null makes ParseDeclaration return null without touching the cache.
    /// </summary>
    protected virtual string ResolveDeclarationString( string declarationStr )
    {
        return declarationStr;
    }

    /// <summary>
    /// Must run before any Parse call. The initial capacity of 1024 only presizes the dictionary.
    /// </summary>
    protected void CreateCache()
    {
        this._parseCache = new AdvisableDictionary<CacheKey, DeclarationInfo>( 1024 );
    }

    /// <summary>
    /// Drops every cached declaration. Parsing afterwards needs another CreateCache, because the
    /// parsers dereference _parseCache.
    /// </summary>
    protected void ClearCache()
    {
        this._parseCache = null;
    }

    private void SplitTypeAndMember(
        string nameWithoutAssembly,
        out string typeName,
        out string memberName )
    {
        // The last "::" is used, so everything after it is the member. For example,
        // "Ns.Outer::Run" splits into "Ns.Outer" and "Run".
        var splitPos = nameWithoutAssembly.LastIndexOf( "::", StringComparison.Ordinal );

        if ( splitPos < 0 )
        {
            throw new FormatException( $"Invalid declaration name in {this.GetCurrentLocation()} ." );
        }

        typeName = nameWithoutAssembly.Substring( 0, splitPos );
        memberName = nameWithoutAssembly.Substring( splitPos + 2 );
    }

    private static string Normalize( string name )
    {
        // '+' and '.'/'#' are identical declarations in source, but different strings in IL and debug info.
        // Since declarations stored in symbol info are in the form of regex of source declaration, we replace '+' by '.' to achieve
        // identical behaviour.
        name = name.Replace( "::", "." ).Replace( '+', '.' ).Replace( '#', '.' );

        // After the separators are unified, a trailing empty parameter list is dropped, so
        // "Ns.Outer+Inner::Run()" normalizes to "Ns.Outer.Inner.Run". A non-empty list such as
        // "(System.Int32)" is kept.
        if ( name.EndsWith( "()" ) )
        {
            name = name.Substring( 0, name.Length - 2 );
        }

        // This also strips the leading "[Assembly]" qualifier of a full member name, so normalized
        // names never contain an assembly.
        return RemoveAssemblyQualifiers( name );
    }

    protected DeclarationInfo ParseDeclaration( string declarationStr )
    {
        // Any resolution happens before the cache lookup, so the cache key is the resolved string
        // rather than the caller's input.
        var resolvedDeclarationStr = this.ResolveDeclarationString( declarationStr );

        if ( resolvedDeclarationStr == null )
        {
            return null;
        }

        // The CompilationUnit kind marks this key as a whole raw declaration string. It therefore
        // never collides with the per-kind entries that the individual parsers add for their own
        // substrings.
        var cacheKey = new CacheKey( DeclarationKind.CompilationUnit, resolvedDeclarationStr );

        if ( this._parseCache.TryGetValue( cacheKey, out var result ) )
        {
            return result;
        }

        // Braces are turned into angle brackets so that generic arguments written as "List{T}" are
        // tracked by the '<' and '>' depth counting in ParseParametrizedMember.
        var decl = resolvedDeclarationStr.Replace( '{', '<' ).Replace( '}', '>' );

        // Split the declaration id in two: first part (before the column) allows to parse the declaration, the second part
        // is the Code Model formatting of the declaration.

        string escapedKindString;
        string fullNameString;
        // Only the first colon separates the kind, so "M:Ns.T::Run()" yields kind "M" and name
        // "Ns.T::Run()", and the "::" stays intact. Without a colon, the whole string is taken as
        // the kind and the name is null.
        var colonPosition = decl.IndexOf( ':' );

        if ( colonPosition < 0 )
        {
            escapedKindString = decl;
            fullNameString = null;
        }
        else
        {
            escapedKindString = decl.Substring( 0, colonPosition );
            fullNameString = decl.Substring( colonPosition + 1 );
        }

        // A kind letter is A for assembly, T for type, M for method, R for parameter, F for field,
        // P for property or E for event. Any other text is rejected with a FormatException.
        switch ( escapedKindString )
        {
            case "A":
                result = this.ParseAssembly( fullNameString );

                break;

            case "T":
                result = this.ParseType( fullNameString );

                break;

            case "M":
                result = this.ParseMethod( fullNameString );

                break;

            case "R":
                result = this.ParseParameter( fullNameString );

                break;

            case "F":
                result = this.ParseField( fullNameString );

                break;

            case "P":
                result = this.ParseProperty( fullNameString );

                break;

            case "E":
                result = this.ParseEvent( fullNameString );

                break;

            default:
                throw new FormatException( $"Invalid declaration kind in {this.GetCurrentLocation()}." );
        }

        // Add rather than an indexer assignment. This is reached only after the TryGetValue miss
        // above, so the key is new here.
        this._parseCache.Add( cacheKey, result );

        return result;
    }

    /// <summary>
    /// Returns null on a miss. An entry stored under the key with a different DeclarationInfo type
    /// would make the cast throw.
    /// </summary>
    private TDeclaration GetCachedDeclaration<TDeclaration>( CacheKey cacheKey )
        where TDeclaration : DeclarationInfo
    {
        if ( this._parseCache.TryGetValue( cacheKey, out var result ) )
        {
            return (TDeclaration) result;
        }
        else
        {
            return null;
        }
    }

    protected AssemblyDeclarationInfo ParseAssembly( string assemblyName )
    {
        // We need to first resolve the assembly name so that duplicates share the same cache key.
        // Resolution turns the assembly name into a file path.

        string resolvedAssemblyName;

        // A name that matches a project reference is keyed by that project's output file path when
        // one is known. Two spellings of the same project therefore share one entry.
        if ( this._project.TryGetResolvedProjectReference( assemblyName, out var projectReference ) )
        {
            resolvedAssemblyName = projectReference.FilePath ?? assemblyName;
        }
        else
        {
            resolvedAssemblyName = assemblyName;
        }

        // Lowercased, so names or paths that differ only in case map to the same
        // AssemblyDeclarationInfo.
        var cacheKey = new CacheKey( DeclarationKind.Assembly, resolvedAssemblyName.ToLowerInvariant() );

        if ( this.GetCachedDeclaration<AssemblyDeclarationInfo>( cacheKey ) is { } result )
        {
            return result;
        }

        // The name table receives the name as given, not the resolved path. When the name is not a
        // project reference, the project id is the default value.
        result = new AssemblyDeclarationInfo( this._nameTable.AddSafe( assemblyName ), projectReference?.ProjectId ?? default );
        this._parseCache.Add( cacheKey, result );

        return result;
    }

    private DeclarationInfo ParseEvent( string fullName )
    {
        // This lookup uses the raw full name, while GetEvent keys events by the normalized name.
        var cacheKey = new CacheKey( DeclarationKind.Event, fullName );

        if ( !this._parseCache.TryGetValue( cacheKey, out var result ) )
        {
            // The first out value from ParseMember is the normalized full name, despite the
            // local's name, and it becomes the event's full name.
            this.ParseMember( fullName, out var declaringTypeName, out var declaringType, out var memberName, out var interfaceName );

            result = new EventDeclarationInfo(
                this._nameTable.AddSafe( declaringTypeName ),
                this._nameTable.AddSafe( memberName ),
                this._nameTable.AddSafe( interfaceName ),
                declaringType );

            this._parseCache.Add( cacheKey, result );
        }

        return result;
    }

    private PropertyDeclarationInfo ParseProperty( string fullName )
    {
        var cacheKey = new CacheKey( DeclarationKind.Property, fullName );

        if ( !this._parseCache.TryGetValue( cacheKey, out var result ) )
        {
            // Only the raw name, member name, interface name, declaring type and raw parameter
            // types are needed here; the normalized parameter list is discarded.
            this.ParseParametrizedMember(
                fullName,
                out var declaringTypeName,
                out var memberName,
                out var interfaceName,
                out var declaringType,
                out var parameterTypeNames,
                out var _ );

            // GetProperty looks up or stores the property under its normalized full name. A later
            // call for the same raw string misses the raw key above but still receives the same
            // object from GetProperty.
            return this.GetProperty(
                declaringTypeName,
                declaringType,
                memberName,
                interfaceName,
                parameterTypeNames );
        }
        else
        {
            return (PropertyDeclarationInfo) result;
        }
    }

    private void ParseMember(
        string fullName,
        out string normalizedFullName,
        out TypeDeclarationInfo declaringType,
        out string memberName,
        out string interfaceName )
    {
        // For example, "[Asm]Ns.T::IFoo#Bar" gives assembly "Asm", type "Ns.T" and member
        // "IFoo#Bar".
        this.ParseAssemblyName( fullName, out var assemblyName, out var nameWithoutAssembly );
        this.SplitTypeAndMember( nameWithoutAssembly, out var typeName, out memberName );

        // An explicit interface implementation may name its interface with '#'. After '#' becomes
        // '.', SplitDottedName separates the interface part from the simple member name.
        memberName = memberName.Replace( '#', '.' );
        NameUtils.SplitDottedName( memberName, out interfaceName, out memberName );
        declaringType = this.ParseType( assemblyName, typeName );
        // Normalization runs on the whole input, including any assembly qualifier, which
        // RemoveAssemblyQualifiers removes.
        normalizedFullName = Normalize( fullName );
    }

    public static string GetAutomaticPropertyName( string fieldName )
    {
        // Strips the one-character prefix and the sixteen-character suffix.
        // "<Count>k__BackingField" has length 22, so Substring(1, 5) returns "Count". Any other
        // name returns null.
        if ( IsBackingFieldName( fieldName ) )
        {
            return fieldName.Substring( _backingFieldPrefix.Length, fieldName.Length - _backingFieldPrefix.Length - _backingFieldSuffix.Length );
        }

        return null;
    }

    public static bool IsBackingFieldName( string fieldName )
    {
        // The suffix is compared ignoring case.
        return fieldName.StartsWith( _backingFieldPrefix ) && fieldName.EndsWith( _backingFieldSuffix, StringComparison.OrdinalIgnoreCase );
    }

    private DeclarationInfo ParseField( string fullName )
    {
        this.ParseMember( fullName, out var declaringTypeName, out var declaringType, out var memberName, out _ );

        // Only a backing field gets an associated property. Its name is rebuilt by textual
        // replacement, so "Ns.T::<Count>k__BackingField" becomes "Ns.T::Count", which is then
        // parsed as a property.
        var propertyName = GetAutomaticPropertyName( memberName );

        var associatedProperty =
            propertyName != null
                ? this.ParseProperty( fullName.Replace( memberName, propertyName ) )
            : null;

        return new FieldDeclarationInfo( declaringTypeName, memberName, declaringType, associatedProperty );
    }

    private MethodDeclarationInfo ParseMethod( string fullName )
    {
        this.ParseParametrizedMember(
            fullName,
            out var normalizedFullName,
            out var memberName,
            out var interfaceName,
            out var declaringType,
            out var parameterTypeNames,
            out var normalizedParameterTypeNames );

        // Instance and static constructors share one class, and the flag is true only for
        // ".cctor".
        if ( memberName == ".ctor" || memberName == ".cctor" )
        {
            return new ConstructorDeclarationInfo(
                this._nameTable.AddSafe( normalizedFullName ),
                this._nameTable.AddSafe( memberName ),
                this._nameTable.AddSafe( normalizedParameterTypeNames ),
                memberName == ".cctor",
                declaringType );
        }
        else if ( memberName.StartsWith( "op_" ) )
        {
            // The text after "op_" is compared against every OperatorSemantic name. A name with no
            // match falls through to the accessor check and then to a plain method.
            var operatorName = memberName.Substring( 3 );

            foreach ( var operatorDefinition in _operators )
            {
                var isConversionOperator = (operatorDefinition.Value & OperatorSemantic.Conversion) != 0;
                string returnTypeName = null;

                if ( isConversionOperator )
                {
                    // A conversion operator needs a '~' after the first character, and the text
                    // after it is the return type. For example,
                    // "Ns.T.op_Implicit(Ns.T)~System.Int32" gives "System.Int32". Without a '~',
                    // the conversion entries are skipped.
                    var indexOfTilda = normalizedFullName.IndexOf( '~' );

                    if ( indexOfTilda <= 0 )
                    {
                        continue;
                    }

                    returnTypeName = Normalize( normalizedFullName.Substring( indexOfTilda + 1 ) );
                }

                if ( operatorName == operatorDefinition.Key )
                {
                    return new OperatorDeclarationInfo(
                        this._nameTable.Add( normalizedFullName ),
                        this._nameTable.AddSafe( memberName ),
                        this._nameTable.AddSafe( interfaceName ),
                        normalizedParameterTypeNames.ToArray(),
                        declaringType,
                        operatorDefinition.Value,
                        this._nameTable.AddSafe( returnTypeName ) );
                }
            }
        }

        // Any method whose name starts with get_, set_, add_, remove_ or raise_ is treated as an
        // accessor. The prefixes do not overlap, so at most one matches.
        foreach ( var acDescriptor in _accessors )
        {
            if ( memberName.StartsWith( acDescriptor.Key ) )
            {
                var semantic = acDescriptor.Value;

                var kind = semantic switch
                {
                    AccessorSemantic.EventAdd or AccessorSemantic.EventRemove => DeclarationKind.Event,
                    AccessorSemantic.EventRaise => DeclarationKind.Event,
                    AccessorSemantic.PropertySet => DeclarationKind.Property,
                    AccessorSemantic.PropertyGet => DeclarationKind.Property,
                    _ => throw new VsxAssertionFailedException( "Unexpected semantic." )
                };

                var nameInMember = memberName.Substring( acDescriptor.Key.Length );
                string matchStr = "";

                // The number of trailing parameters that belong to the accessor rather than the
                // owner. A setter drops its value and add or remove drops its handler; a getter
                // and raise keep everything.
                var deleteParam = semantic switch
                {
                    AccessorSemantic.EventAdd or AccessorSemantic.EventRemove => 1,
                    AccessorSemantic.EventRaise => 0,
                    AccessorSemantic.PropertySet => 1,
                    AccessorSemantic.PropertyGet => 0,
                    _ => throw new VsxAssertionFailedException( "Unexpected semantic." )
                };

                // Rebuilds the owner's signature from the raw parameter types that remain. For
                // example, "set_Item(System.Int32,System.String)" keeps "(System.Int32)", giving
                // owner name "Item(System.Int32)". When nothing remains, the owner name has no
                // parentheses.
                if ( parameterTypeNames.Count - deleteParam > 0 )
                {
                    matchStr = "(" + string.Join( ",", parameterTypeNames.ToArray(), 0, parameterTypeNames.Count - deleteParam ) + ")";
                }

                MemberDeclarationInfo member;

                // The owner's name starts from the declaring type's full name plus "::" and an
                // optional interface prefix. GetEvent and GetProperty normalize it again, so it
                // lands on the same cache key as a direct property or event parse.
                var fullNameInDeclType = declaringType.FullName + "::";

                if ( !string.IsNullOrEmpty( interfaceName ) )
                {
                    fullNameInDeclType += interfaceName + ".";
                }

                fullNameInDeclType += (nameInMember + matchStr);

                switch ( kind )
                {
                    case DeclarationKind.Event:
                        member = (MemberDeclarationInfo) this.GetEvent( fullNameInDeclType, declaringType, nameInMember, interfaceName );

                        break;

                    default:
                        // The property's parameter list uses the normalized types, minus the
                        // trailing parameters counted in deleteParam.
                        var propertyParameterTypeNames = new string[normalizedParameterTypeNames.Count - deleteParam];
                        normalizedParameterTypeNames.CopyTo( 0, propertyParameterTypeNames, 0, propertyParameterTypeNames.Length );

                        member = this.GetProperty(
                            fullNameInDeclType,
                            declaringType,
                            nameInMember,
                            interfaceName,
                            propertyParameterTypeNames );

                        break;
                }

                // The accessor keeps its own full signature and links to the shared property or
                // event object, so every accessor of one property points at the same instance.
                return new AccessorDeclarationInfo(
                    this._nameTable.Add( normalizedFullName ),
                    this._nameTable.AddSafe( memberName ),
                    this._nameTable.AddSafe( interfaceName ),
                    this._nameTable.AddSafe( normalizedParameterTypeNames ),
                    member,
                    declaringType,
                    semantic );
            }
        }

        // Reached when the name is not a constructor, not a recognized operator and has no
        // accessor prefix.
        return new MethodDeclarationInfo(
            DeclarationKind.Method,
            this._nameTable.AddSafe( normalizedFullName ),
            this._nameTable.AddSafe( memberName ),
            this._nameTable.AddSafe( interfaceName ),
            this._nameTable.AddSafe( normalizedParameterTypeNames ),
            declaringType );
    }

    private void ParseParametrizedMember(
        string fullName,
        out string normalizedFullName,
        out string memberName,
        out string interfaceName,
        out TypeDeclarationInfo declaringType,
        out List<string> parameterTypeNames,
        out List<string> normalizedParameterTypeNames )
    {
        parameterTypeNames = new List<string>();
        normalizedParameterTypeNames = new List<string>();

        // The search for '(' starts after any "[Assembly]" qualifier, so the qualifier's text is
        // never scanned as a parameter list.
        var typeNamePos = this.GetTypeNamePosition( fullName );
        var methodOpen = fullName.IndexOf( '(', typeNamePos );

        if ( methodOpen < 0 )
        {
            memberName = fullName;
        }
        else
        {
            memberName = fullName.Substring( 0, methodOpen );

            var paramStart = methodOpen + 1;
            var i = paramStart;
            var genericDepth = 0;
            var inBracket = false;

            // Each pass jumps to the next token. A missing token means the ')' was never found,
            // which raises a FormatException.
            for ( ; i < fullName.Length; i++ )
            {
                i = fullName.IndexOfAny( _parseMethodParameterTokens, i );

                if ( i < 0 )
                {
                    throw new FormatException( $"Invalid declaration name in {this.GetCurrentLocation()}." );
                }

                switch ( fullName[i] )
                {
                    case '[':
                        inBracket = true;

                        break;

                    case ']':
                        inBracket = false;

                        break;

                    case ')':
                    case ',':

                        // Commas split parameters only outside generic arguments and bracketed
                        // qualifiers. "M(List<A,B>,[Asm]X.Y)" yields the raw parameters
                        // "List<A,B>" and "[Asm]X.Y", normalized to "List<A,B>" and "X.Y".
                        if ( genericDepth == 0 && !inBracket )
                        {
                            var parName = fullName.Substring( paramStart, i - paramStart ).Trim();

                            // Empty text, as in "()", adds no parameter, so an empty list gives
                            // zero parameter types.
                            if ( parName.Length > 0 )
                            {
                                var normalizedParName = Normalize( parName );

                                parameterTypeNames.Add( parName );
                                normalizedParameterTypeNames.Add( normalizedParName );
                            }

                            paramStart = i + 1;
                        }

                        // ReSharper disable once ConditionIsAlwaysTrueOrFalse
                        if ( fullName[i] == ')' )
                        {
                            // A ')' ends the scan wherever it appears, so anything after it, such
                            // as a conversion operator's "~Type", is not read as a parameter.
                            i = fullName.Length;
                        }

                        break;

                    case '<':
                        genericDepth++;

                        break;

                    case '>':
                        genericDepth--;

                        break;

                    default:
                        throw new FormatException( "Invalid declaration name in file " + this.GetCurrentLocation() + "." );
                }
            }
        }

        // The member part still carries its assembly qualifier and "Type::" prefix, and
        // ParseMember splits them. Only the normalized name it returns is discarded.
        this.ParseMember( memberName, out _, out declaringType, out memberName, out interfaceName );

        // The normalized full name includes the parameter list, so overloads get distinct names.
        normalizedFullName = Normalize( fullName );
    }

    private static string RemoveAssemblyQualifiers( string typeName )
    {
        // Each "[...]" group is removed unless it is an array rank.
        // "List<[mscorlib]System.Int32>[]" becomes "List<System.Int32>[]". "[]" and groups that
        // start with a comma, such as "[,]", are copied through.
        if ( !typeName.Contains( "[" ) )
        {
            return typeName;
        }

        var builder = new StringBuilder( typeName.Length );

        var position = 0;

        while ( position < typeName.Length && typeName.IndexOf( '[', position ) is var bracket && bracket >= 0 )
        {
            builder.Append( typeName.Substring( position, bracket - position ) );

            var commaIndex = typeName.IndexOf( ',', bracket );
            var endBracketIndex = typeName.IndexOf( ']', bracket );

            if ( endBracketIndex < 0 )
            {
                // When a '[' has no closing ']', the input is returned unchanged, and anything
                // already built is discarded.
                return typeName;
            }

            if ( endBracketIndex == bracket + 1 || (commaIndex == bracket + 1 && endBracketIndex > bracket) )
            {
                // It's something like GenericType<[]> or GenericType<[]>[]
                builder.Append( typeName.Substring( bracket, endBracketIndex - bracket + 1 ) );
            }

            position = endBracketIndex + 1;
        }

        if ( position < typeName.Length )
        {
            builder.Append( typeName.Substring( position ) );
        }

        return builder.ToString();
    }

    private DeclarationInfo ParseParameter( string fullName )
    {
        // The last '@' splits the owning method from the parameter name.
        // "Ns.T::Run(System.Int32)@count" gives method "Ns.T::Run(System.Int32)" and parameter
        // "count".
        var paramSep = fullName.LastIndexOf( '@' );
        var method = this.ParseMethod( fullName.Substring( 0, paramSep ) );

        return new ParameterDeclarationInfo( Normalize( fullName ), fullName.Substring( paramSep + 1 ), method );
    }

    private int GetTypeNamePosition( string fullName )
    {
        // Returns the index just after a leading "[Assembly]" qualifier, or 0 when there is none.
        // An unclosed '[' raises a FormatException.
        if ( fullName[0] == '[' )
        {
            var typeNamePos = fullName.IndexOf( ']' );

            if ( typeNamePos < 0 )
            {
                throw new FormatException( "Invalid declaration name in file " + this.GetCurrentLocation() + "." );
            }

            return typeNamePos + 1;
        }
        else
        {
            return 0;
        }
    }

    private void ParseAssemblyName( string fullName, out string assemblyName, out string nameWithoutAssembly )
    {
        var typeNamePos = this.GetTypeNamePosition( fullName );

        if ( typeNamePos > 0 )
        {
            // The brackets are dropped: "[Asm]Ns.T" has typeNamePos 5, so Substring(1, 3) gives
            // "Asm" and the remainder is "Ns.T".
            assemblyName = fullName.Substring( 1, typeNamePos - 2 );
            nameWithoutAssembly = fullName.Substring( typeNamePos );
        }
        else
        {
            assemblyName = this.GetDefaultAssemblyName();
            nameWithoutAssembly = fullName;
        }
    }

    private DeclarationInfo ParseType( string typeName )
    {
        this.ParseAssemblyName( typeName, out var assemblyName, out var nameWithoutAssembly );

        return this.ParseType( assemblyName, nameWithoutAssembly );
    }

    private TypeDeclarationInfo ParseType( string assemblyName, string typeName )
    {
        var normalizedTypeName = Normalize( typeName );

        // The key is the normalized type name alone. The first assembly parsed for a given type
        // name is the one stored on the shared TypeDeclarationInfo.
        var cacheKey = new CacheKey( DeclarationKind.Type, normalizedTypeName );

        if ( this.GetCachedDeclaration<TypeDeclarationInfo>( cacheKey ) is { } result )
        {
            return result;
        }

        var assemblyDeclaration = this.ParseAssembly( assemblyName );
        // The namespace and simple name come from the raw type name. Only the simple name is
        // normalized afterwards, so a nested "Outer+Inner" has '+' in its namespace part.
        NameUtils.SplitDottedName( typeName, out var nameSpace, out var baseName );

        result = new TypeDeclarationInfo(
            this._nameTable.AddSafe( Normalize( normalizedTypeName ) ),
            this._nameTable.AddSafe( nameSpace ),
            this._nameTable.AddSafe( Normalize( baseName ) ),
            assemblyDeclaration );

        this._parseCache.Add( cacheKey, result );

        return result;
    }

    private DeclarationInfo GetEvent(
        string fullName,
        TypeDeclarationInfo declaringType,
        string memberName,
        string interfaceName )
    {
        // Keyed by normalized name, so accessors and direct event parses that spell the same event
        // differently share one EventDeclarationInfo.
        var normalizedFullName = Normalize( fullName );
        var cacheKey = new CacheKey( DeclarationKind.Event, normalizedFullName );

        if ( !this._parseCache.TryGetValue( cacheKey, out var result ) )
        {
            result = new EventDeclarationInfo(
                this._nameTable.AddSafe( normalizedFullName ),
                this._nameTable.AddSafe( memberName ),
                this._nameTable.AddSafe( interfaceName ),
                declaringType );

            this._parseCache.Add( cacheKey, result );
        }

        return result;
    }

    private PropertyDeclarationInfo GetProperty(
        string fullName,
        TypeDeclarationInfo declaringType,
        string propertyName,
        string interfaceName,
        IList<string> parameters )
    {
        // Same get-or-create pattern as GetEvent. The parameter list is stored only when the
        // property is first created.
        var normalizedFullName = Normalize( fullName );
        var cacheKey = new CacheKey( DeclarationKind.Property, normalizedFullName );

        if ( !this._parseCache.TryGetValue( cacheKey, out var result ) )
        {
            result = new PropertyDeclarationInfo(
                this._nameTable.AddSafe( normalizedFullName ),
                this._nameTable.AddSafe( propertyName ),
                this._nameTable.AddSafe( interfaceName ),
                this._nameTable.AddSafe( parameters ),
                declaringType );

            this._parseCache.Add( cacheKey, result );
        }

        return (PropertyDeclarationInfo) result;
    }

    private readonly struct CacheKey
    {
        private readonly DeclarationKind _declarationKind;
        private readonly string _declaration;

        public CacheKey( DeclarationKind declarationKind, string declaration )
        {
            this._declarationKind = declarationKind;
            this._declaration = declaration;
        }

        /// <summary>
        /// Keys match only when both the kind and the string match, compared ordinally and
        /// case-sensitively.
        /// </summary>
        public override bool Equals( object obj )
        {
            if ( obj is not CacheKey otherNameKey )
            {
                return false;
            }

            return otherNameKey._declarationKind == this._declarationKind && otherNameKey._declaration == this._declaration;
        }

        public override int GetHashCode()
        {
            // The hash ignores the kind. Keys with the same string but different kinds share a
            // hash, and Equals still separates them.
            return this._declaration.GetHashCode();
        }
    }
}
