/*
 * Exports one shared rule that targets classes and offers a single action, which adds the
 * NotifyPropertyChanged attribute from the Model30 package.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;
using PostSharp.Patterns.Threading;
using PostSharp.Extensibility;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Domain;

/// <summary>
/// Rule offering the action that enables change notification.
/// </summary>
[Immutable]
[System.Composition.Export( typeof(IQuickActionRule) )]
[System.Composition.Shared]
[OwnExport( typeof(IQuickActionRule) )]
internal sealed class NotifyPropertyChangedActionDiagnosticActionRule : CustomAttributeQuickActionRule
{
    /// <summary>
    /// MulticastAttributes.All places no restriction on visibility or instance versus static, and
    /// this constructor adds no filters of its own.
    /// </summary>
    public NotifyPropertyChangedActionDiagnosticActionRule()
        : base( PostSharp.Extensibility.MulticastTargets.Class, PostSharp.Extensibility.MulticastAttributes.All, PostSharpPackages.Model30Package )
    {
        this.AddAction( new NotifyPropertyChangedAction() );
    }

    [Immutable]
    private sealed class NotifyPropertyChangedAction : CustomAttributeQuickAction
    {
        /// <summary>
        /// The arguments are the action's caption, then the full type name of the attribute it
        /// applies.
        /// </summary>
        public NotifyPropertyChangedAction() : base( "Implement INotifyPropertyChanged", "PostSharp.Patterns.Model.NotifyPropertyChangedAttribute" ) { }
    }
}
