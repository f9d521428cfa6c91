/*
 * Describes one job in the WAN protocol: which hosts, virtual machines and backup locations it
 * read from and wrote to, when it ran, how it ended and how much data it handled. It holds no
 * logic and no constructor. Every property is a DataMember without an explicit Name, so each
 * travels under its property name in the lannoto-wan-protocol namespace, and renaming a property
 * changes the wire format.
 */
using System;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Jobs;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.BackupServer.Data.Protocol
{
    [DataContract(Namespace = "lannoto-wan-protocol", Name = "job")]
    public class SessionJob
    {
        #region Meta
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string ClusterId { get; set; }
        #endregion

        #region Source and Destinations

        #region Hosts
        [DataMember]
        public string SourceHostId { get; set; }

        [DataMember]
        public string SourceHostLabel { get; set; }

        [DataMember]
        public string SourceHostName { get; set; }

        /// <summary>
        /// Each side carries an id, label, name and HostType; only the destination also has an
        /// address.
        /// </summary>
        [DataMember]
        public HostType SourceHostType { get; set; }

        [DataMember]
        public string DestinationHostId { get; set; }

        // Dest Host Name
        [DataMember]
        public string DestinationHostName { get; set; }

        [DataMember]
        public string DestinationHostLabel { get; set; }

        [DataMember]
        public string DestinationHostAddress { get; set; }

        [DataMember]
        public HostType DestinationHostType { get; set; }
        #endregion

        #region VirtualMachines
        // Source VM is either ID or SystemID
        [DataMember]
        public string SourceVirtualMachineDbId { get; set; }

        [DataMember]
        public string SourceVirtualMachineSystemId { get; set; }

        [DataMember]
        public string SourceVmName { get; set; }

        // Dest VM is either ID or SystemID
        [DataMember]
        public string DestinationVirtualMachineDbId { get; set; }

        [DataMember]
        public string DestinationVirtualMachineSystemId { get; set; }

        [DataMember]
        public string DestinationVmName { get; set; }
        #endregion
        #endregion

        #region Operation Details

        [DataMember]
        public JobOperationType JobOperationType { get; set; }

        /// <summary>
        /// TimeStarted and TimeEnded are nullable, so a job that has not started or not finished
        /// can be sent with null instead of a placeholder date.
        /// </summary>
        [DataMember]
        public DateTime? TimeStarted { get; set; }

        [DataMember]
        public DateTime? TimeEnded { get; set; }

        /// <summary>
        /// Durations and sizes are 64-bit, so byte totals beyond 2 GB fit; this class fixes no unit
        /// for them.
        /// </summary>
        [DataMember]
        public Int64 ActiveDuration { get; set; }

        [DataMember]
        public Int64 TotalDuration { get; set; }

        [DataMember]
        public BaseResult JobResult { get; set; }

        [DataMember]
        public Int64 TotalSize { get; set; }

        [DataMember]
        public Int64 OriginalSizeProcessed { get; set; }

        /// <summary>
        /// OriginalSizeProcessed and TreatedSizeProcessed sit side by side, so the bytes before and
        /// after treatment can be reported together for one job.
        /// </summary>
        [DataMember]
        public Int64 TreatedSizeProcessed { get; set; }

        [DataMember]
        public Int64 FilesProcessedCount { get; set; }
        #endregion

        #region Extra Context Meta-Data
        [DataMember]
        public string UserId { get; set; }

        [DataMember]
        public string UserName { get; set; }
        #endregion

        /// <summary>
        /// Only the source backup location carries a LocationType; the destination is described by
        /// its id, name and details strings alone.
        /// </summary>
        [DataMember]
        public LocationType SourceBackupLocationType { get; set; }

        [DataMember]
        public string SourceBackupLocationId { get; set; }

        [DataMember]
        public string SourceBackupLocationName { get; set; }

        [DataMember]
        public string SourceBackupLocationDetails { get; set; }

        [DataMember]
        public string DestinationBackupLocationId { get; set; }

        [DataMember]
        public string DestinationBackupLocationName { get; set; }

        [DataMember]
        public string DestinationBackupLocationDetails { get; set; }

        [DataMember]
        public bool HasWarnings { get; set; }

        [DataMember]
        public string ConnectedToHostName { get; set; }

        [DataMember]
        public string DeviceId { get; set; }

        [DataMember]
        public string Directory { get; set; }
    }
}
