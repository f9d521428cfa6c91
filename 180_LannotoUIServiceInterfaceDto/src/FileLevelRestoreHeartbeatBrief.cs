/*
 * Reports file restore state: a completion flag, the processed files, and counts of successful and
 * failed files, which this class does not check against the list.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.UI.Service.Interface.Dto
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
