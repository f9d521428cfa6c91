/*
 * Reports the Epm connection status, reconnect times and whether a server address is set,
 * mirroring EpmConnectionState without its event or failure message.
 */
using System;

namespace Lannoto.EndPointBackup.Contracts.Data.Manager
{
	public class EpmRegistrationStatusBrief
	{
		public DateTime LastAttemptedReConnect { get; set; }

		public DateTime NextAttemptedReConnect { get; set; }

		public EpmConnectionStatus EpmConnectionStatus { get; set; }

		public bool IsEpmServerAddressSet { get; set; }
	}
}
