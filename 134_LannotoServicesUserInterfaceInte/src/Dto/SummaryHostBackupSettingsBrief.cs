/*
 * Host-level summary for backup settings: cluster and host identity, connection and configuration
 * flags, and the host's virtual machines as backup settings briefs. It also carries UI state for
 * filtering, selection and discovery. Cluster, host and operating system kinds travel as plain
 * ints.
 */
namespace Lannoto.Services.UserInterface.Interface.Dto
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    public class SummaryHostBackupSettingsBrief
    {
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
        /// <summary>
        /// The attribute still applies to the property below despite the blank line in between.
        /// </summary>
        [DataMember]

        public bool UseManagementServerConnection { get; set; }

        [DataMember]
        public bool HasLocalConfigured { get; set; }

        [DataMember]
        public bool HasOffsiteConfigured { get; set; }

        /// <summary>
        /// No initialiser, so this stays null until a caller assigns a list.
        /// </summary>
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
