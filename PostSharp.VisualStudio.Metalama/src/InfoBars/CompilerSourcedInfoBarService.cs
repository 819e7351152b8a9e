/*
 * Base for Visual Studio info bar services tied to Metalama compiler services of type T.
 * Initialization subscribes to compiler service provider registration, and each provider that
 * offers a T is passed to the subclass hook and then kept in a bag. Subclasses decide when to call
 * OpenInfoBarAsync, which gets the info bar host from the shell, builds the bar from the subclass
 * model and attaches an InfoBarEvents handler.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Metalama.Framework.DesignTime.Contracts.EntryPoint;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Aspects;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Metalama.Utilities;

namespace PostSharp.VisualStudio.Metalama.InfoBars
{
    [EarlyBound]
    [RequireExportedProperties]
    internal abstract class CompilerSourcedInfoBarService<T> : AsyncInitializedObject, IAsyncAutoStartService
        where T : class, ICompilerService
    {
        /// <summary>
        /// Shell property id whose value is cast to the info bar host when opening.
        /// </summary>
        private const int InfoBarHostPropertyId = -9080;

        [Import]
        private IVsShell Shell { get; set; }

        [Import]
        private IVsInfoBarUIFactory InfoBarFactory { get; set; }

        /// <summary>
        /// Each T reaches this bag only after OnUnderlyingServiceConnected has run for it.
        /// </summary>
        protected ConcurrentBag<T> UnderlyingServices { get; } = new();

        private IVsInfoBarUIElement _infoBarUIElement;
        private bool _infoBarOpened;

        protected abstract IVsInfoBar CreateInfoBarModel();

        [AsyncMethodInterceptor]
        protected async Task OpenInfoBarAsync(bool refresh = false)
        {
            // An open bar is kept unless refresh is true, in which case it is closed and rebuilt
            // from a fresh model.
            if (this._infoBarOpened)
            {
                if (!refresh)
                {
                    return;
                }
                else
                {
                    await this.CloseInfoBarAsync();
                }
            }

            this.Shell.GetProperty(InfoBarHostPropertyId, out var value);
            var infoBarHost = (IVsInfoBarHost)value;

            var infoBarModel = this.CreateInfoBarModel();
            // A null model means there is nothing to show, so no bar is added and the flag stays
            // false.
            if (infoBarModel != null)
            {
                this._infoBarUIElement = this.InfoBarFactory.CreateInfoBar(infoBarModel);

                var events = new InfoBarEvents<T>(this);
                this._infoBarUIElement.Advise(events, out var cookie);
                // The cookie from Advise is stored on the handler, which needs it to unadvise
                // later.
                events.Cookie = cookie;


                infoBarHost.AddInfoBar(this._infoBarUIElement);
                this._infoBarOpened = true;
            }
            else
            {
                this._infoBarOpened = false;
            }
        }

        [AsyncMethodInterceptor]
        protected Task CloseInfoBarAsync()
        {
            if (this._infoBarUIElement != null)
            {
                this._infoBarUIElement.Close();
                this._infoBarUIElement = null;
            }

            return Task.CompletedTask;
        }

        private void OnCompilerServiceProviderRegistered(ICompilerServiceProvider value)
        {
            // Providers that do not offer T are ignored.
            var service = value.GetServiceSafe<T>();

            if (service != null)
            {
                this.OnUnderlyingServiceConnected(service);
                this.UnderlyingServices.Add(service);
            }
        }

        /// <summary>
        /// Clears the state so the next OpenInfoBarAsync call builds a new bar.
        /// </summary>
        internal void OnInfoBarClosed()
        {
            this._infoBarOpened = false;
            this._infoBarUIElement = null;
        }

        protected abstract void OnUnderlyingServiceConnected(T service);

        /// <summary>
        /// Does nothing by default; subclasses override it to react to action clicks.
        /// </summary>
        public virtual void OnActionItemClicked(object context)
        {
        }

        protected override Task InitializeAsync(CancellationToken cancellationToken)
        {
            // Each provider registration is routed to OnCompilerServiceProviderRegistered.
            MetalamaServiceProvider.ConsumerEntryPoint.ObserveOnServiceProviderRegistered(this.OnCompilerServiceProviderRegistered);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Has no work of its own; setup happens in InitializeAsync.
        /// </summary>
        public Task StartServiceAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
