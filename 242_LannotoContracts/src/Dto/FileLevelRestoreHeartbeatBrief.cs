/*
 * Serializable progress beat for a file-level restore: a completion flag, the files processed so
 * far, and success and failure counts that are kept separately from the list.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class FileLevelRestoreHeartbeatBrief
    {
        [DataMember]
        public bool Completed { get; set; }

        [DataMember]
        public List<ProcessedFileBrief> FileBriefList { get; set; }

        [DataMember]
        public int SuccessfulFiles { get; set; }

        [DataMember]
        public int FailedFiles { get; set; }
    }
}
