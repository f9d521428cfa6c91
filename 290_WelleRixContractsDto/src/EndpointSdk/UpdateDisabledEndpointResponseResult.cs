/*
 * Reports one endpoint's outcome of a disabled-endpoint update. The update response carries a list
 * of these.
 */
using WelleRix.Contracts.Dto.Enums.Common;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk
{
    [DataContract]
    public class UpdateDisabledEndpointResponseResult
    {
        [DataMember]
        public EndpointIdentifier EndpointIdentifier { get; set; }

        [DataMember]
        public UpdateDisabledEndpointResult UpdateDisabledEndpointResult { get; set; }
    }
}
