// Small working replacement of the second framework's backstage toast notifications and welcome page
// state (Metalama.Backstage.UserInterface, Metalama.Backstage.Welcome), written from their callers.
using System;
using System.Collections.Immutable;
using Metalama.Backstage.Configuration;

namespace Metalama.Backstage.UserInterface
{
    public sealed class ToastNotificationKind
    {
        public ToastNotificationKind( string name ) => this.Name = name;

        public string Name { get; }
    }

    public static class ToastNotificationKinds
    {
        public static readonly ToastNotificationKind SubscriptionExpiring = new( nameof(SubscriptionExpiring) );
        public static readonly ToastNotificationKind LicenseExpiring = new( nameof(LicenseExpiring) );
    }

    /// <summary>Whether toast notifications may be shown now.</summary>
    public interface IToastNotificationStatusService
    {
        bool CanShow { get; }

        /// <summary>Pauses every notification for the given time, or until the returned object is disposed.</summary>
        IDisposable PauseAll( TimeSpan duration );
    }

    internal sealed class ToastNotificationStatusService : IToastNotificationStatusService
    {
        private readonly object _sync = new();
        private DateTime _pausedUntil;

        public bool CanShow
        {
            get
            {
                lock ( this._sync )
                {
                    return DateTime.UtcNow >= this._pausedUntil;
                }
            }
        }

        public IDisposable PauseAll( TimeSpan duration )
        {
            var until = DateTime.UtcNow + duration;

            lock ( this._sync )
            {
                if ( until > this._pausedUntil )
                {
                    this._pausedUntil = until;
                }
            }

            return new Resume( this, until );
        }

        private sealed class Resume : IDisposable
        {
            private readonly ToastNotificationStatusService _parent;
            private readonly DateTime _until;

            public Resume( ToastNotificationStatusService parent, DateTime until ) => (this._parent, this._until) = (parent, until);

            public void Dispose()
            {
                lock ( this._parent._sync )
                {
                    if ( this._parent._pausedUntil == this._until )
                    {
                        this._parent._pausedUntil = DateTime.UtcNow;
                    }
                }
            }
        }
    }

    public record ToastNotificationConfiguration
    {
        public bool Disabled { get; init; }

        public DateTime? SnoozeUntil { get; init; }
    }

    public record ToastNotificationsConfiguration : ConfigurationFile
    {
        public ImmutableDictionary<string, ToastNotificationConfiguration> Notifications { get; init; }
            = ImmutableDictionary<string, ToastNotificationConfiguration>.Empty;
    }
}

namespace Metalama.Backstage.Welcome
{
    public record WelcomeConfiguration : ConfigurationFile
    {
        public bool WelcomePageDisplayed { get; init; }
    }

    /// <summary>Remembers whether the welcome page was shown.</summary>
    public sealed class WelcomeService
    {
        private readonly IConfigurationManager _configurationManager;

        public WelcomeService( IConfigurationManager configurationManager ) => this._configurationManager = configurationManager;

        public bool WelcomePageDisplayed
        {
            get => this._configurationManager.Get<WelcomeConfiguration>().WelcomePageDisplayed;
            set => this._configurationManager.Update<WelcomeConfiguration>( c => c with { WelcomePageDisplayed = value } );
        }
    }
}
