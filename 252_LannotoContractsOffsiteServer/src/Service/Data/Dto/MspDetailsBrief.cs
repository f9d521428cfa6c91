/*
 * Describes one entity together with a list of customer entities of the same EntityDetailsBrief
 * type and the offsite server address, each under a camelCase key.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    [DataContract]
    public class MspDetailsBrief
    {
        [DataMember(Name = "entityDetails")]
        public EntityDetailsBrief EntityDetails { get; set; }

        [DataMember(Name = "customerDetails")]
        public List<EntityDetailsBrief> CustomerDetails { get; set; }

        [DataMember(Name = "offsiteServerAddress")]
        public string OffsiteServerAddress { get; set; }
    }
}
