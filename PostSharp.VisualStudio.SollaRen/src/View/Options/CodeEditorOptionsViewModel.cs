/*
 * Holds five editor flags for an options page: the constructor and each Changed event copy them
 * in, and Apply writes them back and saves. Two are renamed: smart tags become code actions, text
 * markers become underlining.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.Options;

namespace PostSharp.VisualStudio.SollaRen.View.Options;

[NotifyPropertyChanged]
[ThreadAffine]
public class CodeEditorOptionsViewModel
{
    [Reference] private readonly IEditorOptions _editorOptions;

    public bool EnableCodeActions { get; set; }
    public bool UnderlineEnhancedCode { get; set; }
    public bool ShowTooltips { get; set; }
    public bool ShowAssistant { get; set; }
    public bool ShowLinesOfCodeSaved { get; set; }

    internal CodeEditorOptionsViewModel(IEditorOptions editorOptions)
    {   
        // Uses the object GetEditable returns when it is not null, otherwise the passed options.
        _editorOptions = (IEditorOptions) editorOptions.GetEditable() ?? editorOptions;
        // Each Changed event reloads all five properties, replacing edits not yet applied.
        _editorOptions.Changed += (_, _) => LoadProperties();
        this.LoadProperties();
    }

    public void LoadProperties()
    {
        EnableCodeActions = _editorOptions.ShowSmartTags;
        UnderlineEnhancedCode = _editorOptions.ShowTextMarkers;
        ShowTooltips = _editorOptions.ShowTooltips;
        ShowAssistant = _editorOptions.ShowAssistant;
        ShowLinesOfCodeSaved = _editorOptions.ShowLinesOfCodeSaved;
    }

    internal void Apply()
    {
        _editorOptions.ShowTextMarkers = UnderlineEnhancedCode;
        _editorOptions.ShowSmartTags = EnableCodeActions;
        _editorOptions.ShowTooltips = ShowTooltips;

        _editorOptions.ShowAssistant = ShowAssistant;
        _editorOptions.ShowLinesOfCodeSaved = ShowLinesOfCodeSaved;

        // Save runs only after all five flags are set.
        _editorOptions.Save();
    }
}
