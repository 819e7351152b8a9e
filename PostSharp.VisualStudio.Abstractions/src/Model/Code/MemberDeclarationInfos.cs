/*
 * Holds the records for constructors, operators, properties, events, fields and parameters, each
 * passing its own fixed DeclarationKind to its base constructor along with its names and declaring
 * type. A parameter stores only its method and takes its declaring type, member, assembly and
 * parent from that method. TextToken and TextBufferRange describe text on a single line, and a
 * range can be built straight from a token, taking its line and columns.
 */
#nullable disable

namespace PostSharp.VisualStudio.Abstractions.Model.Code
{
    public sealed class ConstructorDeclarationInfo : MethodDeclarationInfo
    {
        /// <summary>
        /// Constructors pass null as the interface name, so they never carry one; static and
        /// instance constructors differ only by IsStatic.
        /// </summary>
        public ConstructorDeclarationInfo( string fullName, string memberName, string[] parameters, bool isStatic, TypeDeclarationInfo declaringType )
            : base( DeclarationKind.Constructor, fullName, memberName, null, parameters, declaringType )
        {
            this.IsStatic = isStatic;
        }

        public bool IsStatic { get; }
    }

    public sealed class OperatorDeclarationInfo : MethodDeclarationInfo
    {
        public OperatorDeclarationInfo(
            string fullName,
            string memberName,
            string interfaceName,
            string[] parameters,
            TypeDeclarationInfo declaringType,
            OperatorSemantic semantic,
            string conversionTypeName )
            : base( DeclarationKind.Operator, fullName, memberName, interfaceName, parameters, declaringType )
        {
            this.Semantic = semantic;
            // Stored as given, whatever the semantic; the constructor does not tie it to a flag
            // under ConversionOperatorMask, so an Addition operator may be built with null here.
            this.ConversionTypeName = conversionTypeName;
        }

        public OperatorSemantic Semantic { get; }

        /// <summary>The type a conversion operator converts to.</summary>
        public string ConversionTypeName { get; }
    }

    public sealed class PropertyDeclarationInfo : ParametrizedMemberDeclaration
    {
        public PropertyDeclarationInfo( string fullName, string memberName, string interfaceName, string[] parameters, TypeDeclarationInfo declaringType )
            : base( DeclarationKind.Property, fullName, memberName, interfaceName, parameters, declaringType ) { }
    }

    public sealed class EventDeclarationInfo : MemberDeclarationInfo
    {
        public EventDeclarationInfo( string fullName, string memberName, string interfaceName, TypeDeclarationInfo declaringType )
            : base( DeclarationKind.Event, fullName, memberName, interfaceName, declaringType ) { }
    }

    public sealed class FieldDeclarationInfo : MemberDeclarationInfo
    {
        /// <summary>
        /// Fields also pass null as the interface name; declaringProperty is null for a field that
        /// backs no property.
        /// </summary>
        public FieldDeclarationInfo( string fullName, string memberName, TypeDeclarationInfo declaringType, PropertyDeclarationInfo declaringProperty )
            : base( DeclarationKind.Field, fullName, memberName, null, declaringType )
        {
            this.DeclaringProperty = declaringProperty;
        }

        /// <summary>The property whose backing field this is, if any.</summary>
        public PropertyDeclarationInfo DeclaringProperty { get; }
    }

    /// <summary>
    /// A parameter (or the return value) of a method.
    /// </summary>
    public sealed class ParameterDeclarationInfo : DeclarationInfo
    {
        public ParameterDeclarationInfo( string fullName, string parameterName, MethodDeclarationInfo parentMethod )
            : base( DeclarationKind.Parameter, fullName, parameterName )
        {
            this.ParentMethod = parentMethod;
        }

        public string ParameterName => this.Name;

        public MethodDeclarationInfo ParentMethod { get; }

        /// <summary>
        /// These four overrides all read through ParentMethod, so the parameter reports whatever
        /// its method reports, and any of them throws NullReferenceException if the parameter was
        /// built with a null method.
        /// </summary>
        public override TypeDeclarationInfo DeclaringType => this.ParentMethod.DeclaringType;

        public override MemberDeclarationInfo DeclaringMember => this.ParentMethod;

        public override AssemblyDeclarationInfo Assembly => this.ParentMethod.Assembly;

        public override DeclarationInfo Parent => this.ParentMethod;
    }

    /// <summary>
    /// A range of one line of a text buffer: the line and the start and end columns.
    /// </summary>
    public sealed class TextBufferRange
    {
        public TextBufferRange( int line, int startColumn, int endColumn )
        {
            this.Line = line;
            this.StartColumn = startColumn;
            this.EndColumn = endColumn;
        }

        /// <summary>
        /// Copies the token's line and columns, so the range ends where the token's text ends.
        /// </summary>
        public TextBufferRange( TextToken token ) : this( token.Line, token.StartColumn, token.EndColumn ) { }

        public int Line { get; }

        public int StartColumn { get; }

        public int EndColumn { get; }

        public override string ToString() => $"({this.Line}: {this.StartColumn}-{this.EndColumn})";
    }

    /// <summary>
    /// A token found in a line of code: its text and where it stands.
    /// </summary>
    public sealed class TextToken
    {
        public TextToken( string text, int line, int startColumn )
        {
            this.Text = text;
            this.Line = line;
            this.StartColumn = startColumn;
        }

        public string Text { get; }

        public int Line { get; }

        public int StartColumn { get; }

        /// <summary>
        /// Derived, not stored: the token "Foo" at column 10 gives 10 + 3 = 13, one past its last
        /// character at column 12.
        /// </summary>
        public int EndColumn => this.StartColumn + this.Text.Length;

        public override string ToString() => this.Text;
    }
}
