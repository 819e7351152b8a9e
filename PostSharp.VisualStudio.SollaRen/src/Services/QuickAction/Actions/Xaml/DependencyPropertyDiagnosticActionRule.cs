/*
 * Offers "Make a dependency property" on instance properties that are fields or automatic
 * properties and whose declaring type derives from System.Windows.DependencyObject. The base
 * custom-attribute action applies it by adding DependencyPropertyAttribute.
 */
using System.Composition;
using SharedAttribute = System.Composition.SharedAttribute;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Services;
using PostSharp.VisualStudio.Abstractions.Services.Language;
using PostSharp.VisualStudio.Abstractions.Services.Language.TransformationSpecs;
using PostSharp.Extensibility;
using PostSharp.VisualStudio.SollaRen.Services.QuickAction.Filters;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction.Actions.Xaml
{
  [Export( typeof(IQuickActionRule) )]
  [Shared]
  [ExportQuickActionRule( QuickActionRules.DependencyPropertyQuickActionFactoryKey )]
  [QuickActionMetadata( false, CodeTextSpanElement.Attribute )]
  [ProcessingScope( CodeFilterScope.Type )]
  [OwnExport( typeof(IQuickActionRule) )]
  public class DependencyPropertyDiagnosticActionRule : CustomAttributeQuickActionRule
  {
    /// <summary>
    /// An automatic property of a class that derives from DependencyObject becomes a dependency property.
    /// </summary>
    public DependencyPropertyDiagnosticActionRule()
      : base( MulticastTargets.Property, MulticastAttributes.Instance, PostSharpPackages.Xaml50Package )
    {
      // Properties with hand-written accessors are excluded.
      this.AddFilter( new FieldOrAutomaticPropertyFilter() );
      // The base-type test runs against the property's declaring type, not against the property's
      // own type.
      this.AddFilter( new DeclaringTypeFilter( true, new BaseTypeFilter( true, "System.Windows.DependencyObject" ) ) );
      this.AddAction( new Action() );
    }

    /// <summary>
    /// Only the title and the full attribute name are supplied; the base class adds the attribute.
    /// </summary>
    private class Action() : CustomAttributeQuickAction( "Make a dependency property", "PostSharp.Patterns.Xaml.DependencyPropertyAttribute" )
    {}
  }
}
