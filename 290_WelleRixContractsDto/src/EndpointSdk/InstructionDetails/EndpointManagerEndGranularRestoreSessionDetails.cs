/*
 * Instruction details listing, as strings, the ids of the granular restore sessions to end.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails
{
    [DataContract]
    public class EndpointManagerEndGranularRestoreSessionDetails
    {
        [DataMember]
        public List<string> SessionIds { get; set; }
    }
}
