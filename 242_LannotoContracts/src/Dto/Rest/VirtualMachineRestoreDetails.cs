/*
 * Restore view of one backed-up virtual machine. It holds the source hypervisor and host, the
 * backup location id and folder path, available versions in two string lists, status and result
 * text, customer and format strings, and realm selectors and ids. Only the name and the four lists
 * get values in the constructor; every other string stays null.
 */
using Lannoto.Store.Contracts;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto.Rest
{
    [DataContract]
    public class VirtualMachineRestoreDetails
    {
        [DataMember]
        public string HypervisorVirtualMachineUuid { get; set; }
        [DataMember]
        public string LannotoHypervisorName { get; set; }
        [DataMember]
        public string LannotoHostId { get; set; }
        [DataMember]
        public string HostName { get; set; }
        [DataMember]
        public string HypervisorType { get; set; }
        [DataMember]
        public string VirtualMachineName { get; set; }
        [DataMember]
        public string BackupLocationId { get; set; }
        [DataMember]
        public string BackupFolderPath { get; set; }
        [DataMember]
        public List<string> Versions { get; set; }
        /// <summary>
        /// VersionsUtc is a separate list, and nothing in this class keeps it the same length or
        /// order as Versions.
        /// </summary>
        [DataMember]
        public List<string> VersionsUtc { get; set; }
        [DataMember]
        public string RestoreStatus { get; set; }
        [DataMember]
        public string LatestBackupResult { get; set; }
        [DataMember]
        public string CustomerId { get; set; }
        [DataMember]
        public string BackupVersionFormat { get; set; }
        [DataMember]
        public string EcHash { get; set; }
        [DataMember]
        public List<RealmSelector> RealmSelectors { get; set; }
        [DataMember]
        public List<Guid> RealmIds { get; set; }
        /// <summary>
        /// Empty lists let callers add versions or realms without a null check. This holds only for
        /// objects built through this constructor.
        /// </summary>
        public VirtualMachineRestoreDetails()
        {
            VirtualMachineName = "";
            Versions = new List<string>();
            VersionsUtc = new List<string>();
            RealmSelectors = new List<RealmSelector>();
            RealmIds = new List<Guid>();
        }
    }
}
