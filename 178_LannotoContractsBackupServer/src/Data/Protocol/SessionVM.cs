using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.DataBehaviors;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.BackupServer.Data.Protocol
{
    [DataContract(Namespace = "lannoto-wan-protocol", Name = "vm")]
    public class SessionVm : IIdentifiable
    {
        [DataMember(Name = "id")]
        public string ID { get; set; }

        [DataMember(Name = "friendly-name")]
        public string FriendlyName { get; set; }

        [DataMember(Name = "ClusterID")]
        public string ClusterID { get; set; }

        [DataMember(Name = "ClusterName")]
        public string ClusterName { get; set; }

        [DataMember(Name = "host-friendly-name")]
        public string HostName { get; set; }

        [DataMember(Name = "actual-host-id")]
        public string ActualHostId { get; set; }

        /// <summary>
        /// Files has a private setter and is created in the constructor; callers add to this list
        /// instead of assigning a new one.
        /// </summary>
        [DataMember(Name = "files")]
        public List<SessionVmFile> Files { get; private set; }
        /// <summary>
        /// The cache is created on first read, so a deserialized instance, whose constructor does
        /// not run, still gets a usable dictionary.
        /// </summary>
        private Dictionary<string, string> directoryIdentifierCache;
        /// <summary>
        /// IgnoreDataMember keeps the cache local to each process; it is never sent over the wire.
        /// </summary>
        [IgnoreDataMember]
        public Dictionary<string, string> DirectoryIdentifierCache
        {
            get
            {
                // Keys compare ordinal ignore-case, so paths that differ only in letter case share
                // one entry.
                return directoryIdentifierCache ?? (directoryIdentifierCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
            }
        }

        [DataMember(Name = "repository-id")]
        public string RepositoryId { get; set; }

        [DataMember(Name = "operationtimeStamp")]
        public DateTime OperationTimeStamp { get; set; }

        [DataMember(Name = "versiontimeStamp")]
        public DateTime VersionTimeStamp { get; set; }

        [DataMember(Name = "restoretype")]
        public RestoreType RestoreType { get; set; }

        [DataMember(Name = "hostType")]
        public HostType HostType { get; set; }

        /// <summary>
        /// RetentionThresholdDays is 0 unless set; the constructor assigns it explicitly.
        /// </summary>
        [DataMember(Name = "RetentionThresholdDays")]
        public int RetentionThresholdDays { get; set; }

        [DataMember(Name = "SeedToDisk")]
        public bool SeedToDisk { get; set; }

        [DataMember( Name = "RequiresVerification" )]
        public bool RequiresVerification { get; set; }

        /// <summary>
        /// 'previous' [aka SavedEcHash] is the EcHash provided to the server for the
        /// previous stored replica (hence 'SavedEcHash', that which has already been saved)
        /// </summary>
        [DataMember(Name = "PreviousEcHash")]
        public string PreviousEcHash { get; set; }

        /// <summary>
        /// This EcHash is provided to the server by the client agent for the latest backup and
        /// is used for comparison with the stored EcHash (the consecutive file chain
        /// tail entry's EcHash - which are tracked internally [/DB] by the server) - 
        /// </summary>
        [DataMember(Name = "LatestEcHash")]
        public string LatestEcHash { get; set; }

        /// <summary>
        /// Whether the one VM whose info is shared in this call (this call is per-VM, just like
        /// calls to open sub-operations (like Backup and Restore) - should start from scratch (and
        /// delete all previous backup data - during server-side backup execution)
        /// - [this is 'DeleteAntStartFromScratch'] - for the following call(s):
        /// Backup
        /// </summary>
        [DataMember(Name = "DeleteAndStartFromScratch")]
        public bool DeleteAndStartFromScratch { get; set; }

        [DataMember(Name = "GuestOsRestoreExtraInfo")]
        public string GuestOsRestoreExtraInfo { get; set; }

        [DataMember( Name = "HostOperatingSystemType" )]
        public HostOperatingSystemType HostOperatingSystem { get; set; }

        [DataMember(Name = "VirtualMachineHardwareVersion")]
        public string VirtualMachineHardwareVersion { get; set; }

        /// <summary>
        /// The three server-side times are nullable, so an absent value is sent as null instead of
        /// a default date.
        /// </summary>
        [DataMember(Name = "ServerSideOperationStartTime")]
        public DateTime? ServerSideOperationStartTime { get; set; }

        [DataMember(Name = "ServerSideLastOffsiteVersionTime")]
        public DateTime? ServerSideLastOffsiteVersionTime { get; set; }

        [DataMember(Name = "ServerSideLastOffsiteOperationTime")]
        public DateTime? ServerSideLastOffsiteOperationTime { get; set; }

        /// <summary>
        /// HostType starts as Standalone; the remaining flags and hashes keep their type defaults
        /// until set.
        /// </summary>
        public SessionVm(string vmId, string friendlyName, DateTime operationTimeStamp, DateTime versionTimeStamp)
        {
            ID = vmId;
            FriendlyName = friendlyName;
            Files = new List<SessionVmFile>();

            OperationTimeStamp = operationTimeStamp;
            VersionTimeStamp = versionTimeStamp;
            HostType = HostType.Standalone;
            RetentionThresholdDays = 0;
        }
    }
}
