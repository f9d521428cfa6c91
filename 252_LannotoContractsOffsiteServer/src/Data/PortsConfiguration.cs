/*
 * Data contract for the five port numbers the offsite server uses: control, data, bus, UI service
 * and replication data; each is zero until set.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Data
{
    [DataContract]
    public class PortsConfiguration
    {
        [DataMember]
        public int ControlPort { get; set; }
        [DataMember]
        public int DataPort { get; set; }
        [DataMember]
        public int BusPort { get; set; }
        [DataMember]
        public int UiServicePort { get; set; }
        [DataMember]
        public int ReplicationDataPort { get; set; }
    }
}
