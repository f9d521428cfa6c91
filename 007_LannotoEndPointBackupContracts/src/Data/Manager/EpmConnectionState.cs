/*
 * Tracks the connection to the Epm server and announces each change through UpdateStatusEvent,
 * passing itself as both sender and event arguments. Each Set method updates the status and
 * reconnect times before raising the event.
 */
using System;

namespace Lannoto.EndPointBackup.Contracts.Data.Manager
{
	public class EpmConnectionState: EventArgs
	{
		/// <summary>
		/// Raised without a null check, so a handler must be attached before any Set method is
		/// called, or a NullReferenceException results.
		/// </summary>
		public event EventHandler UpdateStatusEvent;

		public DateTime LastAttemptedReConnect { get; set; }

		public DateTime NextAttemptedReConnect { get; set; }

		public EpmConnectionStatus EpmConnectionStatus { get; set; }

		public bool IsEpmServerAddressSet { get; set; }

		public string LastFailureExceptionMessage { get; set; }

		public void SetReconnecting(TimeSpan reconnectTimeout, string message = null)
		{
			this.LastAttemptedReConnect = DateTime.UtcNow;
			// For example, a 30-second timeout at 10:00:00 UTC sets the next attempt to 10:00:30;
			// UtcNow is read twice, so the gap can slightly exceed the timeout.
			this.NextAttemptedReConnect = DateTime.UtcNow + reconnectTimeout;
			this.EpmConnectionStatus = EpmConnectionStatus.Reconnecting;
			LastFailureExceptionMessage = message;
			this.UpdateStatusEvent(this, this);
		}

		public void SetConnected()
		{
			// Outside Reconnecting, the next attempt time is reset to DateTime.MinValue; only
			// SetReconnecting updates LastAttemptedReConnect.
			this.NextAttemptedReConnect = DateTime.MinValue;
			this.EpmConnectionStatus = EpmConnectionStatus.Connected;
			// Handlers run before the message is cleared, so they still see the last failure
			// message.
			this.UpdateStatusEvent(this, this);
			LastFailureExceptionMessage = null;
		}

		public void SetDisconnected(string message)
		{
			this.NextAttemptedReConnect = DateTime.MinValue;
			this.EpmConnectionStatus = EpmConnectionStatus.Disconnected;
			// Handlers run before the new message is stored, so they see the previous one.
			this.UpdateStatusEvent(this, this);
			LastFailureExceptionMessage = message;
		}

		public void SetNotRegistered()
		{
			this.NextAttemptedReConnect = DateTime.MinValue;
			this.EpmConnectionStatus = EpmConnectionStatus.NotRegistered;
			// LastFailureExceptionMessage is left as it was.
			this.UpdateStatusEvent(this, this);
		}
	}
}
