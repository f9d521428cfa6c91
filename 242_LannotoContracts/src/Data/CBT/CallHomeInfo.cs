/*
 * A serializable data contract that holds five string values.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.CBT
{
    /// <summary>
    /// Under DataContract, only members marked DataMember are serialized, so a new property without
    /// that attribute is left out.
    /// </summary>
    [DataContract]
    public class CallHomeInfo
    {
        [DataMember]
        public string HostId { get; set; }

        [DataMember]
        public string AgentId { get; set; }

        [DataMember]
        public string LicenseKey { get; set; }

        [DataMember]
        public string TrackingCode { get; set; }

        [DataMember]
        public string ProductVersion { get; set; }
    }
}
