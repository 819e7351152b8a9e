/*
 * Base for debugger services that keep a snapshot of the advanced and debugger options.
 * Initialization subscribes to option changes, turns on debugger tracing, builds the first
 * snapshot and runs the change hook. Every later options change builds a fresh snapshot and runs
 * the hook again. Disposing releases the object-lifetime cancellation source.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Options;
using PostSharp.VisualStudio.Abstractions.View;
using PostSharp.VisualStudio.Debugging.Common.Diagnostics;

namespace PostSharp.VisualStudio.Debugging.Client;

internal abstract class BaseDebuggerService : AsyncInitializedObject
{
    /// <summary>
    /// Created with the object; disposed and set to null when the object is disposed with disposing
    /// true.
    /// </summary>
    private volatile CancellationTokenSource? _objectLifetimeCancellationTokenSource = new();

    [field: AllowNull]
    [Import]
    private IAdvancedOptions AdvancedOptions { get; set; }

    [field: AllowNull]
    [Import]
    private IDebuggerOptions DebuggerOptions { get; set; }

    [field: AllowNull]
    [Import]
    private IDebuggerOutputWindow OutputWindow { get; set; }

    protected CachedDebuggerOptions CachedDebuggerOptions { get; private set; }

    protected override Task InitializeAsync( CancellationToken cancellationToken )
    {
        // Subscribing before the first snapshot means a change raised during initialization also
        // rebuilds it.
        this.DebuggerOptions.Changed += this.OnDebuggerOptionsChanged;

        DebuggerTrace.Enable();

        this.CachedDebuggerOptions = new CachedDebuggerOptions( this.AdvancedOptions, this.DebuggerOptions );
        // Runs the hook once at start, so subclasses handle the initial options the same way as
        // later changes.
        this.OnDebuggerOptionsChanged();

        return Task.CompletedTask;
    }

    private void OnDebuggerOptionsChanged( object sender, EventArgs e )
    {
        // A new snapshot replaces the old one on each change, and only then does the hook run.
        this.CachedDebuggerOptions = new CachedDebuggerOptions( this.AdvancedOptions, this.DebuggerOptions );
        this.OnDebuggerOptionsChanged();
    }

    protected virtual void OnDebuggerOptionsChanged() { }

    protected void WriteLine( string format, params object[] args ) => this.OutputWindow.WriteLine( format, args );

    protected override void Dispose( bool disposing )
    {
        base.Dispose( disposing );

        if ( disposing )
        {
            this._objectLifetimeCancellationTokenSource!.Dispose();
            this._objectLifetimeCancellationTokenSource = null;
        }
    }
}
