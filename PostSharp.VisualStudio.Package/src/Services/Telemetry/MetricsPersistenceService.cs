/*
 * Forces a flush of feature-usage metrics once a day. StartService starts a timer whose first tick
 * comes one day after the call and then repeats daily, each tick forces a flush through the shared
 * settings services, and Dispose stops the timer.
 */
using PostSharp.Settings.Abstractions;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using System;
using System.Threading;

namespace PostSharp.VisualStudio.Package.Services.Telemetry;

[AutoExportService( typeof(IAutoStartService) ), Shared]
internal class MetricsPersistenceService : IAutoStartService, IDisposable
{
    private Timer _persistTimer = null!;
    
    /// <summary>
    /// The null-conditional covers Dispose being called before StartService, while the field is
    /// still null.
    /// </summary>
    public void Dispose() => this._persistTimer?.Dispose();
        

    public void StartService()
    {
        this._persistTimer = new Timer( OnPersistTimerTick, null, TimeSpan.FromDays( 1 ), TimeSpan.FromDays( 1 ) );
    }

    private void OnPersistTimerTick( object? state )
    {
        SettingsServices.Instance.MetricsUtilities.FlushFeatureUsage( forceFlush: true );
    }
}
