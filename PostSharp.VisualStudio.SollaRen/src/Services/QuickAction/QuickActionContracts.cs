using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Composition;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Extensibility;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Abstractions.Services.Dependencies;
using PostSharp.VisualStudio.Abstractions.Services.Language;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction
{
    /// <summary>
    /// What an action and its instances show: the action, its caption and its description.
    /// </summary>
    public interface IQuickActionProperties
    {
        IQuickAction QuickAction { get; }

        string Caption { get; }

        string Description { get; }
    }

    /// <summary>
    /// An action that a rule offers, such as adding an attribute to the declaration under the caret.
    /// </summary>
    public interface IQuickAction : IQuickActionProperties
    {
        /// <summary>The key under which the user's visibility choice is stored.</summary>
        string Id { get; }

        /// <summary>The category the options page groups the action under; null means General.</summary>
        QuickActionCategory? Category { get; }

        QuickActionVisibility DefaultVisibility { get; }

        float Priority { get; }

        /// <summary>Whether the action only groups the instances of other actions.</summary>
        bool IsGroup { get; }

        IQuickActionRule Rule { get; }

        /// <summary>The instance of the action for the context, or null when the action does not apply there.</summary>
        ValueTask<IQuickActionInstance> CreateInstanceAsync( QuickActionContext context, CancellationToken cancellationToken );
    }

    /// <summary>
    /// An action bound to a context: what the light bulb shows and runs.
    /// </summary>
    public interface IQuickActionInstance : IQuickActionProperties, IProgressTaskProvider
    {
        float Priority { get; }

        /// <summary>Whether invoking the instance opens a dialog.</summary>
        bool HasDialog { get; }

        Task InvokeAsync( CancellationToken cancellationToken );
    }

    /// <summary>
    /// An instance that lets the user choose among other instances.
    /// </summary>
    public interface IQuickActionInstanceGroup
    {
        IEnumerable<IQuickActionInstance> Children { get; }
    }

    /// <summary>
    /// An instance whose change can be shown before it is applied.
    /// </summary>
    public interface IPreviewableQuickActionInstance
    {
        ValueTask<bool> IsPreviewSupportedAsync();

        ValueTask<IReadOnlyList<ICodeEnhancer>> GetCodeRewritersAsync( CancellationToken cancellationToken );
    }

    /// <summary>
    /// A rule: the actions it offers, the declarations it accepts and the filters they must pass.
    /// </summary>
    public interface IQuickActionRule
    {
        IList<IQuickAction> Actions { get; }

        IList<IQuickActionFilter> Filters { get; }

        MulticastTargets AcceptableTargets { get; }

        MulticastAttributes AcceptableAttributes { get; }

        /// <summary>The packages that a project must reference for the rule to apply.</summary>
        ImmutableArray<PackageSpec> RequiredPackages { get; }
    }

    /// <summary>
    /// A condition on the declaration of a context.
    /// </summary>
    public interface IQuickActionFilter
    {
        QuickActionFilterKind Kind { get; }
    }

    /// <summary>
    /// A filter whose result for a context may be cached: equal filters give equal results.
    /// </summary>
    public interface ICachableQuickActionFilter : IQuickActionFilter, IEquatable<IQuickActionFilter>
    {
    }

    public enum QuickActionFilterKind
    {
        None,
        Not,
        Or,
        BaseType,
        CustomAttribute,
        FieldOrAutomaticProperty,
        HasSetter,
        IsBoundaryMember,
        IsStaticMember,
        LocationType,
        LocationName,
        LocationBaseType,
        LocationTypeIsReferenceType,
        ReturnTypeIsVoid,
        HasByRefParameter,
        DeclaringType,
        IsInterface,
        PropertyAccessor,
        IsAbstract
    }

    /// <summary>
    /// What a context was made from.
    /// </summary>
    public enum QuickActionContextKind
    {
        Declaration,
        Expression,
        FileSymbol,
        Namespace,
        Project,
        Solution,
        DownloadTab
    }

    /// <summary>
    /// Where the light bulb shows an action: featured actions on their own, default ones under "Add aspect", hidden
    /// ones nowhere.
    /// </summary>
    public enum QuickActionVisibility
    {
        Default,
        Featured,
        Hidden
    }

    /// <summary>
    /// A group of actions on the options page and in the action lists.
    /// </summary>
    public sealed class QuickActionCategory
    {
        public static readonly QuickActionCategory General = new( "General" );

        public static readonly QuickActionCategory Architecture = new( "Architecture" );

        private QuickActionCategory( string name ) => this.Name = name;

        public string Name { get; }

        public override string ToString() => this.Name;
    }

    /// <summary>
    /// Decides whether the rules apply to a context, and evaluates single filters.
    /// </summary>
    public interface IQuickActionContextFilterEvaluator
    {
        ValueTask<bool> IsEligibleAsync( QuickActionContext context, IQuickActionRule rule, CancellationToken cancellationToken );

        ValueTask<bool> EvaluateFilterAsync( QuickActionContext context, IQuickActionFilter filter, CancellationToken cancellationToken );
    }

    /// <summary>
    /// The user's choice of where each action shows.
    /// </summary>
    public interface IQuickActionVisibilityManager
    {
        QuickActionVisibility GetVisibility( IQuickAction quickAction );

        void SetVisibility( IQuickAction quickAction, QuickActionVisibility visibility );

        bool IsReadOnly { get; }
    }

    /// <summary>
    /// The state of an instance that its pages fill while the user goes through them.
    /// </summary>
    public class QuickActionInstanceState
    {
    }

    public class CustomAttributeQuickActionInstanceState : QuickActionInstanceState
    {
    }

    /// <summary>
    /// How the page that lets the user choose an action presents the choice.
    /// </summary>
    public sealed class SelectActionOptions
    {
        public SelectActionOptions( string prompt ) => this.Prompt = prompt;

        public string Prompt { get; }
    }

    /// <summary>
    /// The keys under which the rules are exported.
    /// </summary>
    public static class QuickActionRules
    {
        public const string CommandQuickActionFactoryKey = "Command";

        public const string DependencyPropertyQuickActionFactoryKey = "DependencyProperty";
    }

    /// <summary>
    /// The part of the code that a rule's actions are shown on.
    /// </summary>
    public enum CodeTextSpanElement
    {
        Declaration,
        Attribute
    }

    /// <summary>
    /// The scope in which a rule's code is examined.
    /// </summary>
    public enum CodeFilterScope
    {
        Member,
        Type
    }

    /// <summary>
    /// Names the rule among the exported rules.
    /// </summary>
    [MetadataAttribute]
    [AttributeUsage( AttributeTargets.Class )]
    public sealed class ExportQuickActionRuleAttribute : Attribute
    {
        public ExportQuickActionRuleAttribute( string key ) => this.Key = key;

        public string Key { get; }
    }

    /// <summary>
    /// Tells how the rule's actions are shown: whether they are featured, and on which part of the code.
    /// </summary>
    [MetadataAttribute]
    [AttributeUsage( AttributeTargets.Class )]
    public sealed class QuickActionMetadataAttribute : Attribute
    {
        public QuickActionMetadataAttribute( bool isFeatured, CodeTextSpanElement element )
        {
            this.IsFeatured = isFeatured;
            this.Element = element;
        }

        public bool IsFeatured { get; }

        public CodeTextSpanElement Element { get; }
    }

    [MetadataAttribute]
    [AttributeUsage( AttributeTargets.Class )]
    public sealed class ProcessingScopeAttribute : Attribute
    {
        public ProcessingScopeAttribute( CodeFilterScope scope ) => this.Scope = scope;

        public CodeFilterScope Scope { get; }
    }
}
