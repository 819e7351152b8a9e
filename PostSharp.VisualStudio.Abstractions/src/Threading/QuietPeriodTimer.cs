using System;
using Metalama.Backstage.Diagnostics;

namespace PostSharp.VisualStudio.Abstractions.Threading;

/// <summary>
/// Raises <see cref="Tick"/> once a quiet period of <see cref="Delay"/> has passed since the last
/// <see cref="Restart"/>. While a pause cookie is held, no tick is raised; a tick that fell due during the
/// pause is raised after a new quiet period once the last cookie is released.
/// </summary>
public sealed class QuietPeriodTimer : IDisposable
{
    private readonly object _sync = new();
    private readonly ILogger _logger;
    private readonly System.Threading.Timer _timer;
    private int _pauseCount;
    private bool _disposed;

    public QuietPeriodTimer( TimeSpan delay, ILogger logger )
    {
        this.Delay = delay;
        this._logger = logger;
        this._timer = new System.Threading.Timer( _ => this.OnElapsed() );
    }

    public event EventHandler? Tick;

    public TimeSpan Delay { get; set; }

    /// <summary>Whether a tick is waiting for its quiet period to end.</summary>
    public bool IsPending { get; private set; }

    public bool IsPaused
    {
        get
        {
            lock ( this._sync )
            {
                return this._pauseCount > 0;
            }
        }
    }

    /// <summary>Starts a new quiet period, ending the one that was running.</summary>
    public void Restart()
    {
        lock ( this._sync )
        {
            if ( this._disposed )
            {
                return;
            }

            this.IsPending = true;

            if ( this._pauseCount == 0 )
            {
                this._timer.Change( this.Delay, System.Threading.Timeout.InfiniteTimeSpan );
            }
        }
    }

    /// <summary>Raises the tick now, unless the timer is paused; then it is raised when the pause ends.</summary>
    public void ForceNow()
    {
        lock ( this._sync )
        {
            this.IsPending = true;

            if ( this._pauseCount > 0 || this._disposed )
            {
                return;
            }

            this._timer.Change( System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite );
        }

        this.OnElapsed();
    }

    public PauseCookie Pause()
    {
        lock ( this._sync )
        {
            this._pauseCount++;
            this._timer.Change( System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite );
        }

        return new PauseCookie( this );
    }

    private void Resume()
    {
        lock ( this._sync )
        {
            this._pauseCount--;

            if ( this._pauseCount == 0 && this.IsPending && !this._disposed )
            {
                this._timer.Change( this.Delay, System.Threading.Timeout.InfiniteTimeSpan );
            }
        }
    }

    private void OnElapsed()
    {
        lock ( this._sync )
        {
            if ( !this.IsPending || this._pauseCount > 0 || this._disposed )
            {
                return;
            }

            this.IsPending = false;
        }

        try
        {
            this.Tick?.Invoke( this, EventArgs.Empty );
        }
        catch ( Exception e )
        {
            this._logger.Error?.Log( $"Exception in the handler of QuietPeriodTimer.Tick: {e}" );
        }
    }

    public void Dispose()
    {
        lock ( this._sync )
        {
            this._disposed = true;
            this.IsPending = false;
        }

        this._timer.Dispose();
    }

    /// <summary>Holds the timer paused until it is disposed.</summary>
    public sealed class PauseCookie : IDisposable
    {
        private QuietPeriodTimer? _timer;

        internal PauseCookie( QuietPeriodTimer timer ) => this._timer = timer;

        public void Dispose()
        {
            System.Threading.Interlocked.Exchange( ref this._timer, null )?.Resume();
        }
    }
}
