using System.Composition;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Services;
using PostSharp.VisualStudio.Abstractions.Services.Code;
using PostSharp.VisualStudio.Abstractions.Services.Language;
using PostSharp.VisualStudio.Abstractions.Services.Language.TransformationSpecs;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Xaml
{
  /// <summary>
  /// Exported as a shared rule keyed for dependency properties, offered on attributes and processed
  /// at type scope, like the command rule.
  /// </summary>
  [Export( typeof(IQuickActionRule) )]
  [Shared]
  [ExportQuickActionRule( QuickActionRules.DependencyPropertyQuickActionFactoryKey )]
  [QuickActionMetadata( false, CodeTextSpanElement.Attribute )]
  [ProcessingScope( CodeFilterScope.Type )]
  public class DependencyPropertyDiagnosticActionRule : CustomAttributeQuickActionRule
  {
    /// <summary>
    /// All behavior comes from CustomAttributeQuickAction; this type adds nothing.
    /// </summary>
    private class Action : CustomAttributeQuickAction
    {}
  }
}
