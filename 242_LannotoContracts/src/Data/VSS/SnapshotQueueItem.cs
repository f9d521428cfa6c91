/*
 * Serializable entry in a snapshot queue: ids for the snapshot, a merged snapshot, cluster, host
 * and job, a timestamp and a heartbeat timestamp, the VMs and volumes covered, the VSS location
 * type, and flags for active, app-consistent, CSV and CBT.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.VSS.Repo;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Vss;

namespace Lannoto.Contracts.Data.VSS
{
    [DataContract]
    public class SnapshotQueueItem
    {
        /// <summary>
        /// Only VirtualMachines and Volumes are created empty; VolumeDetails stays null until
        /// assigned.
        /// </summary>
        public SnapshotQueueItem()
        {
            VirtualMachines = new List<VirtualMachineBase>();
            Volumes = new List<string>();
        }

        [DataMember]
        public string SnapshotId { get; set; }

        [DataMember]
        public string MergedSnapshotId { get; set; }

        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public string HostId { get; set; }

        [DataMember]
        public string JobId { get; set; }

        [DataMember]
        public DateTime SnapshotTimestampHeartbeat { get; set; }

        [DataMember]
        public DateTime SnapshotTimestamp { get; set; }

        [DataMember]
        public HostOperatingSystemType HostOsType { get; set; }

        [DataMember]
        public List<VirtualMachineBase> VirtualMachines { get; set; }

        [DataMember]
        public List<string> Volumes { get; set; }

        [DataMember]
        public VssLocationType LocationType { get; set; }

        [DataMember]
        public bool Active { get; set; }

        [DataMember]
        public string SnapshotDetails { get; set; }

        /// <summary>
        /// Written as Repo.VolumeDetail because an unqualified VolumeDetail inside this namespace
        /// binds to Lannoto.Contracts.Data.VSS.VolumeDetail before any using directive is
        /// considered.
        /// </summary>
        [DataMember]
        public List<Repo.VolumeDetail> VolumeDetails { get; set; }

        [DataMember]
        public bool AppConsistent { get; set; }

        [DataMember]
        public bool IsCsv { get; set; }

        [DataMember]
        public bool CbtEnabled { get; set; }
    }
}
