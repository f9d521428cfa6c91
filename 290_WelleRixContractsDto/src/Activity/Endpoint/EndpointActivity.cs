/*
 * Pairs an endpoint job with its progress and controller status; with no constructor, Status
 * starts at the enum's zero value.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.Activity.Endpoint
{
    [DataContract]
    public class EndpointActivity
    {
        [DataMember]
        public EndpointJob Job { get; set; }

        [DataMember]
        public EndpointProgress Progress { get; set; }

        [DataMember]
        public OperationControllerStatus Status { get; set; }
    }
}
