/*
 * Notification server that writes to the event log of a host, reached with a network credential.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    [DataContract]
    public class EventLogNotificationServer : NotificationServer
    {
        [DataMember]
        public string HostAddress { get; set; }

        [DataMember]
        public Lannoto.Vmb.SharedContracts.Data.Config.NetworkCredential HostCredential { get; set; }

        /// <summary>
        /// Sets the inherited type field to EventLog.
        /// </summary>
        public EventLogNotificationServer()
        {
            NotificationServerType = NotificationServerType.EventLog;
        }

        public override string ToString()
        {
            return HostAddress;
        }
    }
}
