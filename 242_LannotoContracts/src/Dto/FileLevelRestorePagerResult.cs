/*
 * Serializable page of file entries as built by FileLevelRestorePager.GetPage, with 1-based start
 * and end item numbers, the total count and a status. That pager sets LastPage only on the final
 * page or on a page past the end.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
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
}
