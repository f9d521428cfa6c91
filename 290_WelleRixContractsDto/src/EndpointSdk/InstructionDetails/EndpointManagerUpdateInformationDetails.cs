/*
 * Instruction details carrying only a FriendlyName string for an information update.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails
{
    [DataContract]
    public class EndpointManagerUpdateInformationDetails
    {
        [DataMember]
        public string FriendlyName { get; set; }
    }
}
