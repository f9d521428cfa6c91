/*
 * Connection status to CMC, with the last and next reconnect times. Deriving from EventArgs lets
 * it be passed with events.
 */
using System;

namespace Lannoto.PhysicalBackup.Contracts.Data.Cloud
{
    public class CmcConnectionState : EventArgs
    {
        public DateTime LastAttemptedReConnect { get; set; }

        public DateTime NextAttemptedReConnect { get; set; }

        public CmcConnectionStatus CmcConnectionStatus { get; set; }
    }
}
