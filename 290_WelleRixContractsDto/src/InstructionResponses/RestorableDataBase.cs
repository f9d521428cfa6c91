/*
 * Shared fields for a restorable virtual machine record, used by RestorableData and
 * PagedRestorableData: the VM's system id and name, its cluster and host, its backup location id
 * and folder path, integer status codes, a hash string and per-version details.
 */
using WelleRix.Contracts.Dto.Enums.Common;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.InstructionResponses
{
    [Serializable]
    [DataContract]
    public class RestorableDataBase
    {
        [DataMember]
        public string VirtualMachineSystemId { get; set; }
        [DataMember]
        public string ClusterId { get; set; }
        [DataMember]
        public string HostId { get; set; }
        [DataMember]
        public string HostName { get; set; }
        /// <summary>
        /// Plain int code with no named values in this class; RestoreStatus and LatestBackupResult
        /// are held the same way.
        /// </summary>
        [DataMember]
        public int HostType { get; set; }
        [DataMember]
        public string VirtualMachineName { get; set; }
        [DataMember]
        public string BackupLocationId { get; set; }
        [DataMember]
        public string BackupFolderPath { get; set; }
        [DataMember]
        public int RestoreStatus { get; set; }
        [DataMember]
        public int LatestBackupResult { get; set; }
        [DataMember]
        public string EcHash { get; set; }
        [DataMember]
        public List<RestorableDataVersionDetails> VersionDetails { get; set; }
    }
}
