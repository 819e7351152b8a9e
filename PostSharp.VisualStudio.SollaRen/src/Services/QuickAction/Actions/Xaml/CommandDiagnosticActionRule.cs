/*
 * Offers two quick actions on instance methods that pass a void-return filter: turn the method
 * into a view-model command, either alone or with a CanExecute property. Each action makes an
 * instance when it is chosen. That instance builds an AddCommandSpec from its parent's flag and
 * the context's code element, then turns the spec into a code enhancer. The same enhancer-building
 * path serves both applying the change, as a progress task, and previewing it.
 */
using System;
using System.Collections.Generic;
using System.Composition;
using ImportAttribute = PostSharp.VisualStudio.Abstractions.DependencyInjection.ImportAttribute;
using SharedAttribute = System.Composition.SharedAttribute;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Utilities.ValueTaskConversion;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Services;
using PostSharp.VisualStudio.Abstractions.Services.Language;
using PostSharp.VisualStudio.Abstractions.Services.Language.TransformationSpecs;
using PostSharp.VisualStudio.SollaRen.Services.Language;
using PostSharp.VisualStudio.SollaRen.Services.QuickAction.Filters;
using PostSharp.Extensibility;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Xaml
{
  [Export( typeof(IQuickActionRule) )]
  [Shared]
  [ExportQuickActionRule( QuickActionRules.CommandQuickActionFactoryKey )]
  [QuickActionMetadata( false, CodeTextSpanElement.Attribute )]
  [ProcessingScope( CodeFilterScope.Type )]
  [OwnExport( typeof(IQuickActionRule) )]
  public partial class CommandDiagnosticActionRule : QuickActionRule
  {
    /// <summary>
    /// A method that returns nothing becomes a command of the view model, with or without a can-execute property.
    /// </summary>
    public CommandDiagnosticActionRule()
      : base( MulticastTargets.Method, MulticastAttributes.Instance, PostSharpPackages.Xaml50Package )
    {
      // Methods that fail this filter get neither action.
      this.AddFilter( new VoidReturnTypeFilter() );
      // Both actions share one class, and the flag alone sets their title and what the spec asks
      // for.
      this.AddAction( new CommandAction( false ) );
      this.AddAction( new CommandAction( true ) );
    }

    private class CommandAction : QuickAction
    {
      /// <summary>
      /// The title is picked from the flag, and null! is passed as the base's first argument.
      /// </summary>
      public CommandAction( bool addCanExecuteProperty )
        : base( null!, addCanExecuteProperty ? "Make a command with a CanExecute property" : "Make a command" )
      {
        this.AddCanExecuteProperty = addCanExecuteProperty;
      }

      public bool AddCanExecuteProperty { get; }

      public override ValueTask<IQuickActionInstance> CreateInstanceAsync(
        QuickActionContext context, CancellationToken cancellationToken )
      {
        // Creation does no async work; the instance is wrapped in an already-completed ValueTask
        // and builds its rewriter later.
        return (new CommandActionInstance( this, context )).ToValueTask<IQuickActionInstance>();
      }
    }

    private partial class CommandActionInstance : QuickActionInstance, IPreviewableQuickActionInstance
    {
      public CommandActionInstance( CommandAction parent, QuickActionContext context ) : base( parent, context ) { }

      /// <summary>
      /// Resolved asynchronously only when a rewriter is built, not when the instance is
      /// constructed.
      /// </summary>
      [Import]
      private AsyncRef<IQuickActionContextFilterEvaluator> FilterEvaluator { get; set; }

      public override async Task<IEnumerable<IProgressTask>> GetTasksAsync(
        bool acceptCache, CancellationToken cancellationToken )
      {
        var list = new List<IProgressTask>();
        // A new rewriter is built on every call, so this path and GetCodeRewritersAsync never
        // share one.
        var rewriter = await this.CreateRewriterAsync( cancellationToken );
        list.Add( new CodeTransformationProgressTask( rewriter ) );

        return list;
      }

      private async Task<ICodeEnhancer> CreateRewriterAsync( CancellationToken cancellationToken )
      {
        IQuickActionContextFilterEvaluator filterEvaluator = await this.FilterEvaluator.GetValueAsync( cancellationToken );

        // This cast holds because the constructor accepts only a CommandAction as parent.
        var action = (CommandAction) this.Parent;
        // The NotifyPropertyChanged aspect is requested only when a CanExecute property is wanted
        // and the declaring type fails the NotifyPropertyChangedAttribute filter. Because &&
        // short-circuits, the filter is never evaluated for the plain command action.
        var spec = new AddCommandSpec(
          addCanExecuteProperty: action.AddCanExecuteProperty,
          addNotifyPropertyChangedAspect: action.AddCanExecuteProperty &&
                      !await filterEvaluator.EvaluateFilterAsync(
                        this.Context.DeclaringTypeContext,
                        new CustomAttributeFilter( "PostSharp.Patterns.Model.NotifyPropertyChangedAttribute" ),
                        cancellationToken ),
          this.Context.CodeElement );

        return await spec.CreateRewriterAsync( cancellationToken );
      }

      /// <summary>
      /// Preview is reported as supported unconditionally.
      /// </summary>
      public ValueTask<bool> IsPreviewSupportedAsync()
      {
        return new ValueTask<bool>( true );
      }

      /// <summary>
      /// Preview gets a single-element list built by the same path as the applied task.
      /// </summary>
      public async ValueTask<IReadOnlyList<ICodeEnhancer>> GetCodeRewritersAsync( CancellationToken cancellationToken )
      {
        var rewriter = await this.CreateRewriterAsync( cancellationToken );
        return new List<ICodeEnhancer>() { rewriter };
      }
    }
  }
}
