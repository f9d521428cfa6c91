/*
 * Host summary for replication, carrying cluster and host identity, kind codes as ints and the
 * host's virtual machines as replication briefs.
 */
namespace Lannoto.Services.UserInterface.Interface.Dto
{
    using System.Collections.Generic;

    /// <summary>
    /// Carries no data-contract attributes, unlike the other briefs here.
    /// </summary>
    public class SummaryHostReplicationBrief
    {
        public string Id { get; set; }

        public string ClusterId { get; set; }

        public string ClusterName { get; set; }

        public int ClusterType { get; set; }

        public int HostType { get; set; }

        public int HostOperatingSystemType { get; set; }

        public string HostName { get; set; }

        public string HostLabel { get; set; }

        public List<SummaryVirtualMachineReplicationBrief> VirtualMachines { get; set; }
    }
}
