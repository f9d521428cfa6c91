/*
 * Instruction details carrying a list of SafeGroupLabel objects to set; the list is null unless it
 * is assigned.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.EndpointApi;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails
{
    [DataContract]
    public class EndpointManagerSetGroupLabelDetails
    {
        [DataMember]
        public List<SafeGroupLabel> GroupLabels { get; set; }
    }
}
