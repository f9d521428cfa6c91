/*
 * Serialisable record of a dedup service endpoint, holding its ID, address and port.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    [DataContract]
    public class DedupService
    {
        [DataMember]
        public string Id { get; set; }
        [DataMember]
        public string Address { get; set; }
        [DataMember]
        public int Port { get; set; }
    }
}
