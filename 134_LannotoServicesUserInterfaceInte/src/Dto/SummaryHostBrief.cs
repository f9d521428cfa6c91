/*
 * Serializable summary of one host and its cluster. It lists the host's virtual machines as
 * summary briefs and carries local and offsite configuration flags. It also holds UI state for
 * filtering, selection and discovery.
 */
namespace Lannoto.Services.UserInterface.Interface.Dto
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    public class SummaryHostBrief
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public string ClusterName { get; set; }

        /// <summary>
        /// Cluster and host kinds are carried as plain ints rather than enums.
        /// </summary>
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
        public bool HasLocalConfigured { get; set; }

        [DataMember]
        public bool HasOffsiteConfigured { get; set; }

        /// <summary>
        /// No initialiser, so this stays null until a caller assigns a list.
        /// </summary>
        [DataMember]
        public List<SummaryVirtualMachineBrief> VirtualMachines { get; set; }

        [DataMember]
        public bool FilteredOut { get; set; }

        [DataMember]
        public bool Selected { get; set; }

        [DataMember]
        public bool DiscoveryInProgress { get; set; }
    }
}
