/*
 * Data contract that reports connection status and disconnect reason, together with the selected
 * end-user id, the details and a reconnect delay in minutes.
 */
namespace Lannoto.Contracts.Data.MspClient
{
    using System.Runtime.Serialization;


    [DataContract]
    public class MspStatus
    {
        public MspStatus()
        {
            // Zero is already the default for an int, so this assignment only makes the starting
            // value explicit.
            MinutesToReconnect = 0;
        }

        [DataMember]
        public string SelectedEndUserId { get; set; }

        [DataMember]
        public MspDetails MspDetails { get; set; }

        [DataMember]
        public int MinutesToReconnect { get; set; }

        [DataMember]
        public MspConnectionStatus ConnectionStatus { get; set; }

        [DataMember]
        public MspDisconnectedReason DisconnectedReason { get; set; }
    }
}
