namespace PostSharp.VisualStudio.SollaRen.View.Model
{
    /// <summary>
    /// How a field of an aggregatable class relates to the object it refers to.
    /// </summary>
    public enum FieldRelationshipKind
    {
        None,
        Reference,
        Child,
        ChildCollectionOfReferences,
        Parent
    }
}
