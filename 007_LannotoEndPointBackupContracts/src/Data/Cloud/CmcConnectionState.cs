/*
 * Carries the Cmc connection status and reconnect times; it derives from EventArgs, so it can be
 * passed as event arguments.
 */
using System;

namespace Lannoto.EndPointBackup.Contracts.Data.Cloud
{
	public class CmcConnectionState: EventArgs
	{
		public DateTime LastAttemptedReConnect { get; set; }

		public DateTime NextAttemptedReConnect { get; set; }

		public CmcConnectionStatus CmcConnectionStatus { get; set; }
	}
}
