using Lannoto.Contracts.Data.Vss;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Controllers
{
    /// <summary>
    /// One file to back up, with the paths it is known by on the source, on the platform and inside
    /// the VSS snapshot.
    /// </summary>
    [DataContract]
    public class BackupSourceFile
    {
        [DataMember]
        public string SourcePath { get; set; }

        [DataMember]
        public string PlatformPath { get; set; }

        [DataMember]
        public string VssPath { get; set; }

        [DataMember]
        public VmwareConfigFile VmwareConfigFile { get; set; }

        /// <summary>
        /// Kept alongside VmwareConfigFile so the flag can be tested without a null check on the
        /// object.
        /// </summary>
        [DataMember]
        public bool IsVmwareConfigFile { get; set; }

        [DataMember]
        public bool IsFileOnClusterSharedVolume { get; set; }

        [DataMember]
        public VssLocationType LocationType { get; set; }

        /// <summary>
        /// True when the file is in the set only because VSS reported it, not because it was
        /// selected.
        /// </summary>
        [DataMember]
        public bool AddedExclusivelyByVss { get; set; }

        [DataMember]
        public bool AutoRecoveryFile { get; set; }

        [DataMember]
        public string Key { get; set; }

        /// <summary>
        /// Exclusively used for VMware disks. This is to work around a bug in Changed Block Tracking (CBT) that returns incorrect
        /// incremental offsets
        /// </summary>
        [DataMember]
        public long DiskCapacity { get; set; }

        /// <summary>
        /// Exclusively used for VMware disks. This is to set the changeID of the consolidated disks
        /// </summary>
        [DataMember]
        public string ChangeId { get; set; }

        [DataMember]
        public string DataStore { get; set; }
    }
}
