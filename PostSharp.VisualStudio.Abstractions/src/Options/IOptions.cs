using System;
using Microsoft.Win32;

namespace PostSharp.VisualStudio.Abstractions.Options
{
    /// <summary>
    /// A group of options stored in the IDE's registry. Options read from the store are not editable:
    /// <see cref="GetEditable"/> gives a copy to change, and <see cref="Save"/> stores it.
    /// </summary>
    public interface IOptions
    {
        event EventHandler Changed;

        IOptions GetEditable();

        void Save();
    }

    /// <summary>
    /// The registry key under which the options are stored.
    /// </summary>
    public interface IOptionsService
    {
        RegistryKey? RegistryKey { get; }

        void ResetAll();
    }

    public interface IAdvancedOptions : IOptions
    {
        bool DebuggerLogEnabled { get; set; }

        int DelayAfterSymbolFileChanged { get; set; }
    }

    public interface IEditorOptions : IOptions
    {
        bool ShowTextMarkers { get; set; }

        bool ShowSmartTags { get; set; }

        bool ShowTooltips { get; set; }

        bool ShowAssistant { get; set; }

        bool ShowLinesOfCodeSaved { get; set; }
    }

    public enum CodeSortOrder
    {
        Alphabetical,
        ByObjectType,
        ByObjectAccess,
        Source,
        Target,
        SourceThenTarget,
        TargetThenSource
    }

    public enum CodeGrouping
    {
        None,
        Flat,
        Namespace,
        NamespaceAndType,
        Type,
        Project,
        ProjectAndNamespace,
        ProjectAndType,
        ProjectNamespaceAndType,
        DeclarationKindProject,
        Source,
        Target,
        SourceThenTarget,
        TargetThenSource
    }

    public interface IAspectExplorerOptions : IOptions
    {
        CodeSortOrder UpperPanelSortOrder { get; set; }

        CodeGrouping UpperPanelGrouping { get; set; }

        CodeSortOrder LowerPanelSortOrder { get; set; }
    }

    public interface IDebuggerOptions : IOptions
    {
        bool FilterCallStack { get; set; }

        bool DebuggerExtensionsDisabled { get; set; }

        bool StepOverAspects { get; set; }

        bool AllowDebuggedProcessInterop { get; set; }
    }

    public interface IMetricsOptions : IOptions
    {
        bool ShowAvoidedRatio { get; set; }

        bool ShowSavedRatio { get; set; }
    }
}
