/*
 * Pairs an endpoint identifier with a backup policy identifier and a replacement endpoint id,
 * forming one entry of an approve-endpoint instruction.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk
{
    [DataContract]
    public class ApproveEndpointIdentifier
    {
        [DataMember]
        public EndpointIdentifier EndpointIdentifer { get; set; }

        [DataMember]
        public BackupPolicyIdentifier BackupPolicyIdentifier { get; set; }

        [DataMember]
        public string ReplaceEndpointId { get; set; }
    }
}
