/*
 * Detects instance fields and automatic properties of reference type, declared in a class carrying
 * one of the aggregatable attributes, that have no relationship attribute yet, and offers to add
 * [Child], [Reference] or [Parent]. Subclasses only supply the severity, id and message format of
 * the diagnostic. The filters and actions are shared by all of them.
 */
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.SollaRen.Services.QuickAction.Filters;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Domain;

internal abstract class MemberRelationshipActionDiagnosticBaseActionRule : CustomAttributeQuickActionRule, IQuickActionDiagnostic
{
    /// <summary>
    /// Full attribute type names. A declaring class qualifies when it carries any one of them.
    /// </summary>
    public static readonly string[] AggregatableAttributes = new string[]
    {
        "PostSharp.Patterns.Model.AggregatableAttribute",
        "PostSharp.Patterns.Model.DisposableAttribute",
        "PostSharp.Patterns.Recording.RecordableAttribute",
        "PostSharp.Patterns.Recording.EditableObjectAttribute",
    };

    public static readonly string[] MemberRelationshipAttributes = new string[]
    {
        "PostSharp.Patterns.Model.ParentAttribute",
        "PostSharp.Patterns.Model.ChildAttribute",
        "PostSharp.Patterns.Model.ReferenceAttribute",
    };

    /// <summary>
    /// A field or automatic property of a reference type, declared in an aggregatable class, that has no
    /// relationship attribute yet.
    /// </summary>
    protected MemberRelationshipActionDiagnosticBaseActionRule()
        : base( MulticastTargets.Field | MulticastTargets.Property, MulticastAttributes.Instance, PostSharpPackages.Model50Package )
    {
        this.AddFilter( new DeclaringTypeFilter( true, new CustomAttributeFilter( AggregatableAttributes ) ) );
        this.AddFilter( new FieldOrAutomaticPropertyFilter() );
        this.AddFilter( new ReferenceTypeLocationFilter() );
        // Negated so that members already marked [Parent], [Child] or [Reference] are not reported
        // again.
        this.AddFilter( new CustomAttributeFilter( MemberRelationshipAttributes ).Negate() );
        this.AddAction( new ChildAction() );
        this.AddAction( new ReferenceAction() );
        this.AddAction( new ParentAction() );
    }

    /// <summary>
    /// Left abstract so several diagnostics can reuse the same filters and actions with their own
    /// severity and identity.
    /// </summary>
    public abstract SeverityType Severity { get; }

    public abstract string Id { get; }

    public abstract string MessageFormat { get; }

    public string Title => "Missing [Child], [Reference] or [Parent] custom attribute.";

    /// <summary>
    /// Arguments are positional: the declaring type's display name first, then the member's.
    /// </summary>
    public object[] GetMessageArguments(QuickActionContext context)
        => new object[] { context.CodeElement.DeclaringTypeDisplayName, context.CodeElement.DisplayName };
}
