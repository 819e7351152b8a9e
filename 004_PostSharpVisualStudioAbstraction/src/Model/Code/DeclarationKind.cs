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
