/*
 * Row of a file listing with display strings for name, size and date, separate sortable size and
 * date strings, a hash, and selection and visibility flags; FileLevelRestorePager pages lists of
 * these.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    public class FileListItemBrief
    {
        [DataMember]
        public string Hash { get; set; }

        [DataMember]
        public string Name { get; set; }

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
