/*
 * Instruction details carrying an IP address together with a friendly form of it, both as
 * unvalidated strings.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails
{
    [DataContract]
    public class EndpointManagerModifyIpAddressDetails
    {
        [DataMember]
        public string IpAddress { get; set; }
        [DataMember]
        public string FriendlyIpAddress { get; set; }
    }
}
