/*
 * Backup settings summary for one host: cluster and host identity, connection mode, whether local
 * and offsite backups are configured, and its virtual machines' settings. It also holds UI state
 * flags for filtering, selection and discovery in progress.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.UI.Service.Interface.Dto {
    public class SummaryHostBackupSettingsBrief {
        /// <summary>
        /// The virtual machine list starts empty. Every other member starts at its default: null
        /// strings, zero ints and false flags.
        /// </summary>
        public SummaryHostBackupSettingsBrief() {
            VirtualMachines = new List<BackupSettingsBrief>();
        }

        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public string ClusterName { get; set; }

        [DataMember]
        public int ClusterType { get; set; }

        [DataMember]
        public int HostType { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public string HostLabel { get; set; }

        [DataMember]
        public string HostAddress { get; set; }

        [DataMember]
        public bool UseManagementServerConnection { get; set; }

        [DataMember]
        public bool HasLocalConfigured { get; set; }

        [DataMember]
        public bool HasOffsiteConfigured { get; set; }

        [DataMember]
        public List<BackupSettingsBrief> VirtualMachines { get; set; }

        [DataMember]
        public bool FilteredOut { get; set; }

        [DataMember]
        public bool Selected { get; set; }

        [DataMember]
        public bool DiscoveryInProgress { get; set; }
    }
}
