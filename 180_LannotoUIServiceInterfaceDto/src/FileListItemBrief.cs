/*
 * Describes one file row listed by FileLevelRestorePager: a hash, a name, display size and date
 * strings each paired with a sortable string, and selection and visibility flags.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.UI.Service.Interface.Dto
{
    public class FileListItemBrief
    {
        [DataMember]
        public String Hash { get; set; }

        [DataMember]
        public String Name { get; set; }

        [DataMember]
        public String Size { get; set; }

        [DataMember]
        public String SortableSize { get; set; }

        [DataMember]
        public String Date { get; set; }

        [DataMember]
        public bool Selected { get; set; }

        [DataMember]
        public bool ShowFile { get; set; }

        [DataMember]
        public string SortableDate { get; set; }
    }
}
