/*
 * Reports one endpoint's delete outcome. The delete-endpoints response carries a list of these.
 */
using WelleRix.Contracts.Dto.Enums.Common;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk
{
    [DataContract]
    public class DeleteEndpointResponseResult
    {
        [DataMember]
        public EndpointIdentifier EndpointIdentifier { get; set; }

        [DataMember]
        public DeleteEndpointResult DeleteEndpointResult { get; set; }
    }
}
