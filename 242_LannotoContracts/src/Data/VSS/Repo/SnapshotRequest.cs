/*
 * Serializable description of one snapshot request: the cluster and host it targets, when it was
 * made and last heartbeated, and the jobs, VMs and volumes it covers, plus app-consistency and CBT
 * flags. SnapshotDetails is carried here as a plain string, not as the SnapshotDetails type. The
 * constructor gives every list an empty instance.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Vss;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Contracts.Data.VSS.Repo
{
    [DataContract]
    public class SnapshotRequest
    {
        [DataMember]
        public string SnapshotRequestId { get; set; }

        [DataMember]
        public string SnapshotSetId { get; set; }

        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public string HostId { get; set; }

        [DataMember]
        public DateTime RequestTimestamp { get; set; }

        [DataMember]
        public DateTime LastHeartBeatTimestamp { get; set; }

        [DataMember]
        public string SnapshotDetails { get; set; }

        [DataMember]
        public List<string> JobIds { get; set; }

        [DataMember]
        public List<string> VirtualMachineSystemIds { get; set; }

        [DataMember]
        public List<string> Volumes { get; set; }

        /// <summary>
        /// VirtualMachineDetails holds full VM objects while VirtualMachineSystemIds holds plain
        /// strings; nothing in this class keeps the two lists in step.
        /// </summary>
        [DataMember]
        public List<VirtualMachineBase> VirtualMachineDetails { get; set; }

        /// <summary>
        /// This resolves to Repo.VolumeDetail, because name lookup checks this namespace before
        /// Lannoto.Contracts.Data.VSS.
        /// </summary>
        [DataMember]
        public List<VolumeDetail> VolumeDetails { get; set; }

        [DataMember]
        public HostOperatingSystemType HostOperatingSystemType { get; set; }

        [DataMember]
        public bool AppConsistent { get; set; }

        [DataMember]
        public bool UsingCbt { get; set; }  
        
        /// <summary>
        /// New instances start with five empty lists so callers can add without null checks.
        /// DataContractSerializer does not run constructors when deserializing, so a list missing
        /// from a message arrives null.
        /// </summary>
        public SnapshotRequest()
        {
            JobIds = new List<string>();
            VirtualMachineSystemIds = new List<string>();
            VirtualMachineDetails= new List<VirtualMachineBase>();
            Volumes = new List<string>();
            VolumeDetails = new List<VolumeDetail>();
        }
    }
}
