/*
 * Instruction details for viewing one endpoint's skipped files, filtered by a search term and
 * paged through Limit and Offset, which are unvalidated ints.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails
{
    [DataContract]
    public class EndpointManagerViewSkippedFilesDetails
    {
        [DataMember]
        public EndpointIdentifier EndpointIdentifier { get; set; }

        [DataMember]
        public string SearchTerm { get; set; }

        [DataMember]
        public int Limit { get; set; }

        [DataMember]
        public int Offset { get; set; }
    }
}
