/*
 * Exposes sort-order and grouping settings for an upper and a lower panel through
 * IAspectExplorerOptions, with every property reading and writing its value through the base
 * Options class's GetOption and SetOption.
 */
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.Options;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;

namespace PostSharp.VisualStudio.Package.Services.Configuration;

/// <summary>
/// The PostSharp Synchronized threading model runs each public member under a lock on the instance,
/// so concurrent reads and writes of these options happen one at a time.
/// </summary>
[Synchronized]
[OwnExport( typeof(IAspectExplorerOptions) )]
internal class AspectExplorerOptions : Options, IAspectExplorerOptions
{
    public CodeSortOrder UpperPanelSortOrder { get => this.GetOption<CodeSortOrder>(); set => this.SetOption( value ); }

    public CodeGrouping UpperPanelGrouping { get => this.GetOption<CodeGrouping>(); set => this.SetOption( value ); }

    public CodeSortOrder LowerPanelSortOrder { get => this.GetOption<CodeSortOrder>(); set => this.SetOption( value ); }
}
