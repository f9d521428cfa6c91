/*
 * Data contract giving one virtual machine's replication summary: last job id and times, last
 * result, boot state and booted machine, last error, the target host, the replication account and
 * user name, plus the cluster, host and machine identity. Every member carries an explicit
 * camel-case wire name.
 */
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.ReplicationSummary;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    [DataContract]
    public class VirtualMachineReplicationSummaryBrief
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "infrastructureFk")]
        public string InfrastructureFk { get; set; }

        [DataMember(Name = "lastReplicationJobId")]
        public string LastReplicationJobId { get; set; }

        /// <summary>
        /// Both times are nullable, so they can carry null when no such replication is recorded.
        /// </summary>
        [DataMember(Name = "lastReplicationTime")]
        public DateTime? LastReplicationTime { get; set; }

        [DataMember(Name = "lastSuccessfulReplicationTime")]
        public DateTime? LastSuccessfulReplicationTime { get; set; }

        [DataMember(Name = "lastReplicationResult")]
        public ReplicationSummaryStatus LastReplicationResult { get; set; }

        /// <summary>
        /// An enum type here, whereas the boot status callback carries boot status as a plain int.
        /// </summary>
        [DataMember(Name = "bootStatus")]
        public BootStatus BootStatus { get; set; }

        [DataMember(Name = "bootedVmId")]
        public string BootedVmId { get; set; }

        [DataMember(Name = "lastOperationError")]
        public JobErrorNotificationBrief LastOperationError { get; set; }

        [DataMember(Name = "replicationTargetHostId")]
        public string ReplicationTargetHostId { get; set; }

        [DataMember(Name = "replicationTargetHostName")]
        public string ReplicationTargetHostName { get; set; }

        /// <summary>
        /// Target host fields and the later HostId, HostType and HostName fields are separate
        /// members with separate wire names; both host types use the same HostType enum.
        /// </summary>
        [DataMember(Name = "replicationTargetHostType")]
        public HostType ReplicationTargetHostType { get; set; }

        [DataMember(Name = "replicationAosAccountId")]
        public string ReplicationAosAccountId { get; set; }

        [DataMember(Name = "replicationAosUsername")]
        public string ReplicationAosUsername { get; set; }

        [DataMember(Name = "clusterId")]
        public string ClusterId { get; set; }

        [DataMember(Name = "hostId")]
        public string HostId { get; set; }

        [DataMember(Name = "hostType")]
        public HostType HostType { get; set; }

        [DataMember(Name = "hostOperatingSystemType")]
        public HostOperatingSystemType HostOperatingSystemType { get; set; }

        [DataMember(Name = "hostName")]
        public string HostName { get; set; }

        [DataMember(Name = "hostLabel")]
        public string HostLabel { get; set; }

        [DataMember(Name = "virtualMachineName")]
        public string VirtualMachineName { get; set; }

        [DataMember(Name = "virtualMachineId")]
        public string VirtualMachineId { get; set; }

        [DataMember(Name = "virtualMachineSystemId")]
        public string VirtualMachineSystemId { get; set; }
    }
}
