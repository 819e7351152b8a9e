/*
 * Shared setup for rules that offer contract quick actions on fields, properties and parameters
 * under the Common 5.0 package, keeping the diagnostic identifiers each subclass passes in. The
 * constructor hands the targets and package to the base rule, stores the identifiers, and adds a
 * negated filter built from a fixed list of contract attribute names, which keeps the rule away
 * from declarations that the filter matches.
 */
using PostSharp.Aspects.Internals;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Extensibility;
using PostSharp.VisualStudio.SollaRen.Services.QuickAction.Filters;
using System.Collections.Generic;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Domain.Contracts;

[HasOnInstanceConstructed]
[Immutable]
public abstract class ContractQuickActionDiagnosticActionRule
    : CustomAttributeQuickActionRule
{
    /// <summary>
    /// Contracts apply to fields, properties and parameters, and a declaration gets one contract of this list at
    /// most.
    /// </summary>
    /// <param name="identifiers">The identifiers the rule reacts to.</param>
    protected ContractQuickActionDiagnosticActionRule( string[] identifiers )
        : base( MulticastTargets.Field | MulticastTargets.Property | MulticastTargets.Parameter, MulticastAttributes.All, PostSharpPackages.Common50Package )
    {
        // The array is stored as passed, without a copy, and exposed only through the read-only
        // list view.
        this.Identifiers = identifiers;
        this.AddFilter( new CustomAttributeFilter( _customAttributes ).Negate() );
    }

    public IReadOnlyList<string> Identifiers { get; }

    /// <summary>
    /// Full type names ending in Attribute, the form ContractQuickAction builds for
    /// AttributeFullName; a name added here is also covered by the negated filter.
    /// </summary>
    private static readonly string[] _customAttributes =
    [
        "PostSharp.Patterns.Contracts.CreditCardAttribute",
        "PostSharp.Patterns.Contracts.EmailAddressAttribute",
        "PostSharp.Patterns.Contracts.PhoneAttribute",
        "PostSharp.Patterns.Contracts.RegularExpressionAttribute",
        "PostSharp.Patterns.Contracts.EnumDataTypeAttribute",
        "PostSharp.Patterns.Contracts.GreaterThanAttribute",
        "PostSharp.Patterns.Contracts.PositiveAttribute",
        "PostSharp.Patterns.Contracts.StrictlyPositiveAttribute",
        "PostSharp.Patterns.Contracts.LessThanAttribute",
        "PostSharp.Patterns.Contracts.RangeAttribute",
        "PostSharp.Patterns.Contracts.NegativeAttribute",
        "PostSharp.Patterns.Contracts.StrictlyGreaterThanAttribute",
        "PostSharp.Patterns.Contracts.StrictlyLessThanAttribute",
        "PostSharp.Patterns.Contracts.StrictlyNegativeAttribute",
        "PostSharp.Patterns.Contracts.UrlAttribute",
        "PostSharp.Patterns.Contracts.StringLengthAttribute"
    ];
}
