/*
 * Per-host summary of backup settings. It holds host and cluster identity, type and operating
 * system codes as integers, the address, and the management-server connection flag. It also
 * records whether local and offsite backup are configured, a list of VM backup settings, and UI
 * flags for filtering, selection and discovery in progress.
 */
namespace Lannoto.Contracts.Dto
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    public class SummaryHostBackupSettingsBrief
    {
        /// <summary>
        /// Creates an empty VM list so new summaries can be filled with Add without a null check.
        /// No other member is set here, so strings stay null and flags false.
        /// </summary>
        public SummaryHostBackupSettingsBrief()
        {
            this.VirtualMachines = new List<BackupSettingsBrief>();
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
        public int HostOperatingSystem { get; set; }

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
