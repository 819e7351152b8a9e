using System;
using PostSharp.Aspects.Internals;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Abstractions.Utils
{
	/// <summary>
	/// Handles unsubscribing from event handlers in a disposable manner.
	/// </summary>
	[ThreadAffine]
	public class EventsCookie : IDisposable
	{
		/// <summary>
		/// Zero marks a cookie that was never advised or is already released, so Dispose acts only
		/// once.
		/// </summary>
		private uint _eventsCookie;
		
		private Action<uint> _unadviseAction;

		/// <summary>
		/// Creates a new instance of <see cref="EventsCookie"/>.
		/// </summary>
		/// <param name="eventsCookie"> Identifier for the given <see cref="EventsCookie"/>.</param>
		/// <param name="unadviseAction"> The method that is executed when the <see cref="EventsCookie"/> is unadvised. </param>
		protected EventsCookie(uint eventsCookie, Action<uint> unadviseAction)
		{
			_eventsCookie = eventsCookie;
			_unadviseAction = unadviseAction;
		}

		/// <summary>
		/// Creates a new instance of <see cref="EventsCookie"/>.
		/// </summary>
		/// <param name="eventsCookie"> Identifier for the given <see cref="EventsCookie"/>.</param>
		/// <param name="unadviseAction"> The method that is executed when the <see cref="EventsCookie"/> is unadvised. </param>
		protected EventsCookie(uint eventsCookie, Func<uint, int> unadviseAction)
		{
			_eventsCookie = eventsCookie;
			// Wraps the HRESULT-returning overload; its result is discarded, so a failing code is
			// not reported.
			_unadviseAction = cookie => unadviseAction(cookie);
		}

		/// <summary>
		/// Ubsbcribes from event handlers.
		/// </summary>
		public void Dispose()
		{
			// Further calls after the first successful release do nothing.
			if (_eventsCookie != 0) {
				try {
					_unadviseAction(_eventsCookie);
					// Left unchanged when the unadvise throws ObjectDisposedException, but the
					// cookie is still cleared below.
					_unadviseAction = null;
				} catch ( ObjectDisposedException ) {
				} catch ( ArgumentException ex ) {
					// Rethrown with the cookie value; the cookie stays non-zero, so a later
					// Dispose retries.
					throw new ArgumentException(string.Format("Invalid events cookie: ${0}.", _eventsCookie), ex);
				}

				_eventsCookie = 0;
			}
		}
	}
}
