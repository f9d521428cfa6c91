/*
 * Data contracts for file-level restore: a heartbeat with per-file results and success and failure
 * counts, and a paged file listing whose items carry selection and visibility flags.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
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

    [DataContract]
    public class FileLevelRestorePagerResult
    {
        [DataMember]
        public int? LastPage { get; set; }

        [DataMember]
        public int StartItemNumber { get; set; }

        [DataMember]
        public int EndItemNumber { get; set; }

        [DataMember]
        public int TotalCount { get; set; }

        [DataMember]
        public PagerStatus PagerStatus { get; set; }

        [DataMember]
        public IEnumerable<FileListItemBrief> Files { get; set; }
    }

    public class FileLevelRestorePager
    {
    }

    /// <summary>
    /// Without a DataContract attribute, DataContractSerializer treats this as a plain type and
    /// serializes all its public read/write properties, so the DataMember marks here do not choose
    /// which members are written.
    /// </summary>
    public class FileListItemBrief
    {
        [DataMember]
        public string Hash { get; set; }

        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Size and Date are display strings, and SortableSize and SortableDate are separate
        /// strings set alongside them.
        /// </summary>
        [DataMember]
        public string Size { get; set; }

        [DataMember]
        public string SortableSize { get; set; }

        [DataMember]
        public string Date { get; set; }

        [DataMember]
        public bool Selected { get; set; }

        [DataMember]
        public bool ShowFile { get; set; }

        [DataMember]
        public string SortableDate { get; set; }
    }
}
