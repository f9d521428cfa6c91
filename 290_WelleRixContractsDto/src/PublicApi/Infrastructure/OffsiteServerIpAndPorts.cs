/*
 * Pairs an account id with an offsite server's IP address and its data and control ports, all kept
 * as strings.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    [DataContract]
    public class OffsiteServerIpAndPorts
    {
        [DataMember]
        public string AccountId { get; set; }
        [DataMember]
        public string IpAddress { get; set; }
        [DataMember]
        public string DataPort { get; set; }
        [DataMember]
        public string ControlPort { get; set; }
    }
}
