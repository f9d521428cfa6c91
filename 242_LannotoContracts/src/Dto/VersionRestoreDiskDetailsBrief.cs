/*
 * Describes one disk file of a version to restore: its platform and backup file names, its source
 * path, whether it is a parent or a root, and an integer NotSupportedReason that is zero when
 * unset.
 */
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class VersionRestoreDiskDetailsBrief
    {
        [DataMember]
        public string PlatformFilename { get; set; }

        [DataMember]
        public bool IsParent { get; set; }

        [DataMember]
        public bool IsRoot { get; set; }

        [DataMember]
        public int NotSupportedReason { get; set; }

        [DataMember]
        public string BackupFilename { get; set; }

        [DataMember]
        public string SourceFilePath { get; set; }

    }
}
