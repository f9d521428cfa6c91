/*
 * Instruction details for filtering one granular restore session's files by a search term under a
 * parent directory, with paging through Limit and Offset.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails
{
    [DataContract]
    public class EndpointManagerFilterGranularRestoreFileDetails
    {
        [DataMember]
        public string SessionId { get; set; }
        [DataMember]
        public string SearchTerm { get; set; }
        [DataMember]
        public string ParentDirectoryId { get; set; }
        /// <summary>
        /// Limit and Offset are plain ints that are not validated here; both read 0 when they are
        /// not set.
        /// </summary>
        [DataMember]
        public int Limit { get; set; }
        [DataMember]
        public int Offset { get; set; }
    }
}
