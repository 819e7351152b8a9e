/*
 * Defines the Visual Studio tool window captioned "Aspect Metrics", which builds one
 * MetricsControl in its constructor and shows it as the pane's content.
 */
using Microsoft.VisualStudio.Shell;
using PostSharp.Constraints;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System;
using System.Runtime.InteropServices;


namespace PostSharp.VisualStudio.Package.View.Metrics;

[Guid( "1DF12541-A493-414A-8B97-357B459802C0" )]
[ThreadAffine]
public sealed class MetricsToolWindow : ToolWindowPane
{
    [Reference]
    private readonly MetricsControl _control;

    public MetricsToolWindow() : base( null )
    {
        this.BitmapResourceID = 308;
        this.BitmapIndex      = 0;
        this.Caption          = "Aspect Metrics";

        this._control = new MetricsControl();
        // The pane displays whatever Content holds, so this shows the same control instance kept
        // in the field.
        this.Content  = this._control;
    }
}
