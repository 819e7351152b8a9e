/*
 * Exposes editor display toggles as persisted boolean options, each read and written through the
 * base class's GetOption and SetOption. After base initialization, a one-time step turns text
 * markers off and records that it has done so.
 */
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.Options;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;

namespace PostSharp.VisualStudio.Package.Services.Configuration;

[Synchronized]
[OwnExport( typeof(IEditorOptions) )]
internal class CodeEditorOptions : Options, IEditorOptions
{
    public bool ShowTextMarkers
    {
        get { return this.GetOption<bool>(); }
        set { this.SetOption( value ); }
    }

    /// <summary>
    /// Private flag marking that the text-marker reset has already run; once true, later
    /// initializations leave ShowTextMarkers as it was last saved.
    /// </summary>
    private bool ShowTextMarkersDisabledAfterUpdate
    {
        get { return this.GetOption<bool>(); }
        set { this.SetOption( value ); }
    }

    protected override async Task InitializeAsync(CancellationToken cancellationToken)
    {
        await base.InitializeAsync(cancellationToken);

        if (!this.ShowTextMarkersDisabledAfterUpdate)
        {
            // Both values are set on the copy from GetEditable, then persisted together by Save,
            // so the reset happens once.
            var mutable = (CodeEditorOptions)this.GetEditable();

            mutable.ShowTextMarkers = false;
            mutable.ShowTextMarkersDisabledAfterUpdate = true;

            mutable.Save();
        }
    }

    public bool ShowSmartTags
    {
        get { return this.GetOption<bool>(); }
        set { this.SetOption( value ); }
    }

    public bool ShowTooltips
    {
        get { return this.GetOption<bool>(); }
        set { this.SetOption( value ); }
    }

    public bool ShowAssistant
    {
        get { return this.GetOption<bool>(); }
        set { this.SetOption( value ); }
    }

    public bool ShowLinesOfCodeSaved
    {
        get { return this.GetOption<bool>(); }
        set { this.SetOption( value ); }
    }
}
