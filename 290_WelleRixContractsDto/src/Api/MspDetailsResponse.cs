/*
 * Response describing one provider entity, a list of its customer entities, and the user's public
 * IP as a string.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Api
{

    [DataContract]
    public class MspDetailsResponse
    {
        [DataMember]
        public EntityDetails MspDetails { get; set; }

        [DataMember]
        public List<EntityDetails> Customers { get; set; }

        [DataMember]
        public string UserPublicIP { get; set; }
    }
}
