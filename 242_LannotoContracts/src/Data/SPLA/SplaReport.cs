/*
 * Models a usage report as a tree: SplaReport names the month, year, license key and agent
 * hardware id and holds HostReport entries, and each HostReport holds the VirtualMachineReport
 * entries for its host. Per machine it records the first and last successful backup time in the
 * month, both nullable, and the month's total backup count. SplaDeactivationResponse is a separate
 * reply with a status flag, a blacklist flag and a message. There are no constructors, so the
 * Hosts and VirtualMachines lists are null until assigned.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.SPLA
{
    [DataContract]
    public class HostReport
    {
        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public string ClusterName { get; set; }

        [DataMember]
        public string HostHardwareId { get; set; }

        [DataMember]
        public string HostId { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public List<VirtualMachineReport> VirtualMachines { get; set; }
    }

    [DataContract]
    public class SplaDeactivationResponse
    {
        [DataMember]
        public bool Status { get; set; }

        [DataMember]
        public bool IsBlacklisted { get; set; }

        [DataMember]
        public string Message { get; set; }
    }

    [DataContract]
    public class SplaReport
    {
        /// <summary>
        /// Month and year are separate ints with no range check here.
        /// </summary>
        [DataMember]
        public int ReportMonth { get; set; }

        [DataMember]
        public int ReportYear { get; set; }

        [DataMember]
        public System.DateTime Timestamp { get; set; }

        [DataMember]
        public string LicenseKey { get; set; }

        [DataMember]
        public string AgentHardwareId { get; set; }

        [DataMember]
        public List<HostReport> Hosts { get; set; }
    }

    [DataContract]
    public class VirtualMachineReport
    {
        [DataMember]
        public string VirtualMachineSystemId { get; set; }

        [DataMember]
        public string VirtualMachineName { get; set; }

        [DataMember]
        public System.DateTime? MonthLastSuccessfulBackupTime { get; set; }

        [DataMember]
        public System.DateTime? MonthFirstSuccessfulBackupTime { get; set; }

        [DataMember]
        public int MonthTotalBackups { get; set; }
    }
}
