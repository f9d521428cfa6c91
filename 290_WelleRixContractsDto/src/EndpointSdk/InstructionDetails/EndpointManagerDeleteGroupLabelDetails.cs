/*
 * Instruction details listing the group labels to delete by GroupLabelIdentifier; the list starts
 * out null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails
{
    [DataContract]
    public class EndpointManagerDeleteGroupLabelDetails
    {
        [DataMember]
        public List<GroupLabelIdentifier> GroupLabelIdentifiers { get; set; }
    }
}
