namespace PostSharp.VisualStudio.Abstractions.Model.Code
{
    /// <summary>
    /// Kinds of declarations, and of the nodes above them (solution, project, file) in code trees.
    /// </summary>
    public enum DeclarationKind
    {
        None,
        Root,
        Solution,
        Project,
        File,
        CompilationUnit,
        Assembly,
        Namespace,
        Type,
        Class,
        Structure,
        Interface,
        Enum,
        Delegate,
        Field,
        Property,
        Event,
        Method,
        Constructor,
        Destructor,
        Operator,
        Accessor,
        Parameter,
        Return
    }

    /// <summary>
    /// Role of an accessor in its property or event.
    /// </summary>
    public enum AccessorSemantic
    {
        PropertyGet,
        PropertySet,
        EventAdd,
        EventRemove,
        EventRaise,
        Get = PropertyGet,
        Set = PropertySet
    }

    public static class DeclarationKindExtensions
    {
        /// <summary>
        /// Whether an aspect applies to a declaration of this kind through one of its semantics (the get and set
        /// accessors of a property, the add, remove and raise accessors of an event).
        /// </summary>
        public static bool HasSemantics( this DeclarationKind kind )
            => kind is DeclarationKind.Property or DeclarationKind.Event or DeclarationKind.Accessor;
    }

    /// <summary>
    /// Kind of a code element under the caret, as the language adapters classify syntax.
    /// </summary>
    public enum CodeElementKind
    {
        Unknown,
        Namespace,
        Type,
        Member,
        Method,
        Parameter,
        NamespaceCodeElement = Namespace,
        TypeCodeElement = Type,
        MemberCodeElement = Member,
        ParameterCodeElement = Parameter
    }

    public enum TypeKind
    {
        Other,
        Class,
        Struct
    }
}

namespace PostSharp.VisualStudio.Abstractions.Model.Code
{
    /// <summary>
    /// The operator that a method implements. Conversions are flags under <see cref="ConversionOperatorMask"/>;
    /// the names that Visual Basic gives the same operators stand beside the C# ones.
    /// </summary>
    public enum OperatorSemantic
    {
        None,
        Addition,
        Subtraction,
        Multiply,
        Division,
        Modulus,
        ExclusiveOr,
        BitwiseAnd,
        BitwiseOr,
        LogicalAnd,
        LogicalOr,
        Assignment,
        LeftShift,
        RightShift,
        Equality,
        GreaterThan,
        LessThan,
        Inequality,
        GreaterThanOrEqual,
        LessThanOrEqual,
        MemberSelection,
        RightShiftAssignment,
        MultiplicationAssignment,
        PointerToMemberOperator,
        SubtractionAssignment,
        ExclusiveOrAssignment,
        LeftShiftAssignment,
        ModulusAssignment,
        AdditionAssignment,
        BitwiseAndAssignment,
        BitwiseOrAssignment,
        Comma,
        DivisionAssignment,
        Decrement,
        Increment,
        UnaryNegation,
        UnaryPlus,
        LogicalNot,
        True,
        False,
        AddressOf,
        OnesComplement,
        PointerDereference,
        ConditionalAnd,
        ConditionalOr,
        Implicit = 0x100,
        Explicit = 0x200,
        ConversionOperatorMask = Implicit | Explicit,

        ArithmeticExclusiveOr = ExclusiveOr,
        ArithmeticAnd = BitwiseAnd,
        ArithmeticOr = BitwiseOr,
        Assign = Assignment,
        MemberAccess = MemberSelection,
        PointerToMemberIndirection = PointerToMemberOperator,
        Multiplication = Multiply,
        Equal = Equality,
        NotEqual = Inequality,
        AndAssignment = BitwiseAndAssignment,
        OrAssignment = BitwiseOrAssignment,
        ImplicitConversion = Implicit,
        ExplicitConversion = Explicit,
        ImplicitConversionOperator = Implicit,
        ExplicitConversionOperator = Explicit,
        Conversion = ConversionOperatorMask
    }
}
