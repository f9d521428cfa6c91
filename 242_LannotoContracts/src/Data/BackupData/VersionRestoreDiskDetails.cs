/*
 * Data contracts for one disk file of a backup version and for the reason it cannot be restored,
 * if any.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.BackupData
{
    [DataContract]
    public class VersionRestoreDiskDetails
    {
        /// <summary>
        /// A const is copied into calling assemblies at build time, so changing it needs them
        /// rebuilt; with no DataMember it is not sent.
        /// </summary>
        public const string MinimumSupportedVersion = "7.5.6.0";

        [DataMember]
        public string SourceFilepath { get; set; }

        [DataMember]
        public string PlatformFilepath { get; set; }

        [DataMember]
        public string PlatformFilename { get; set; }

        [DataMember]
        public string BackupFilename { get; set; }

        [DataMember]
        public string ParentFilename { get; set; }
        
        [DataMember]
        public bool IsParent { get; set; }

        [DataMember]
        public bool IsRoot { get; set; }

        [DataMember]
        public RestoreDiskNotSupportedReason NotSupportedReason { get; set; }
    }

    [DataContract]
    public enum RestoreDiskNotSupportedReason
    {
        /// <summary>
        /// None is 0, so an unset reason means none.
        /// </summary>
        [EnumMember]
        None = 0,
        [EnumMember]
        IncompatibleProductVersion = 1,
        [EnumMember]
        FileNotRestoreable = 2
    }
}
