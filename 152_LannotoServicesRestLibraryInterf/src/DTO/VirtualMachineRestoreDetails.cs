/*
 * Gathers what a restore needs for one virtual machine, such as where its backups are kept, which
 * versions exist and its status, all as serializable data with no logic.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.Rest.Library.Interface.DTO
{
    [DataContract]
    public class VirtualMachineRestoreDetails
    {
        [DataMember]
        public string HypervisorVirtualMachineUuid { set; get; }
        [DataMember]
        public string LannotoHypervisorName { set; get; }
        [DataMember]
        public string LannotoHostId { set; get; }
        [DataMember]
        public string HostName { set; get; }
        [DataMember]
        public string HypervisorType { set; get; }
        [DataMember]
        public string VirtualMachineName { set; get; }
        [DataMember]
        public string BackupLocationId { set; get; }
        [DataMember]
        public string BackupFolderPath { set; get; }
        /// <summary>
        /// Versions and VersionsUtc are separate lists, and nothing here keeps them the same length
        /// or in matching order.
        /// </summary>
        [DataMember]
        public List<string> Versions { set; get; }
        [DataMember]
        public List<string> VersionsUtc { set; get; }

        [DataMember]
        public string RestoreStatus { set; get; }
        [DataMember]
        public string LatestBackupResult { set; get; }
        [DataMember]
        public string CustomerId { set; get; }
        [DataMember]
        public string BackupVersionFormat { set; get; }
        [DataMember] 
        public string EcHash { get; set; }

        /// <summary>
        /// The element type comes from another namespace and must itself be serializable for this
        /// contract to serialize.
        /// </summary>
        [DataMember]
        public List<Lannoto.Store.Contracts.RealmSelector> RealmSelectors { set; get; }
        [DataMember]
        public List<System.Guid> RealmIds { set; get; }
    }
}
