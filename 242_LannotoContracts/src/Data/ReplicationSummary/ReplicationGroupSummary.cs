/*
 * Data-contract records that report the replication state of virtual machines: boot status, the
 * last replication job's result and times, and the target host. ReplicationSummary bundles a
 * ReplicationSummaryInfo with a target-host summary and infrastructure details.
 * VirtualMachineReplicationSummary carries most of the same result fields flattened together with
 * host, VM and CDP settings in one object. None of the types hold logic, so keeping the repeated
 * fields consistent is up to whoever fills them.
 */
namespace Lannoto.Contracts.Data.ReplicationSummary
{
    using Lannoto.Contracts.Data.Messages;
    using Lannoto.Vmb.SharedContracts.Data.Config;
    using Lannoto.Vmb.SharedContracts.Data.HostManagement;
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Joins a virtual machine's identifiers with its boot state, last replication status and last
    /// error, alongside source and attached VM names.
    /// </summary>
    [DataContract]
    public class ReplicationBootStatus
    {
        [DataMember]
        public string VirtualMachineId { get; set; }

        [DataMember]
        public string VirtualMachineSystemId { get; set; }

        [DataMember]
        public string VirtualMachineClusterId { get; set; }

        [DataMember]
        public BootStatus BootStatus { get; set; }

        [DataMember]
        public string BootedVmId { get; set; }

        [DataMember]
        public ReplicationSummaryStatus ReplicationSummaryStatus { get; set; }

        [DataMember]
        public ErrorMessage LastOperationError { get; set; }

        [DataMember]
        public string SourceVmName { get; set; }

        [DataMember]
        public string AttachVmName { get; set; }
    }

    [DataContract]
    public class ReplicationSummary
    {
        /// <summary>
        /// Each of the three parts is an independent object that stays null until assigned, so a
        /// consumer may receive a summary with any of them missing.
        /// </summary>
        [DataMember]
        public ReplicationSummaryInfo OperationResult { get; set; }

        [DataMember]
        public ReplicationTargetHostSummary ReplicationHost { get; set; }

        [DataMember]
        public InfrastructureSummary VirtualMachineHostDetails { get; set; }
    }

    /// <summary>
    /// Holds the same replication result fields as VirtualMachineReplicationSummary, but without
    /// host, VM, CDP or error details.
    /// </summary>
    [DataContract]
    public class ReplicationSummaryInfo
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string InfrastructureFk { get; set; }

        [DataMember]
        public string LastReplicationJobId { get; set; }

        /// <summary>
        /// Nullable, so a missing time serializes as nil rather than as DateTime.MinValue.
        /// </summary>
        [DataMember]
        public DateTime? LastReplicationTime { get; set; }

        [DataMember]
        public DateTime? LastSuccessfulReplicationTime { get; set; }

        [DataMember]
        public ReplicationSummaryStatus LastReplicationResult { get; set; }

        [DataMember]
        public BootStatus BootStatus { get; set; }

        [DataMember]
        public string BootedVmId { get; set; }

        [DataMember]
        public string ReplicationTargetHostId { get; set; }

        [DataMember]
        public string ReplicationAosAccountId { get; set; }

        [DataMember]
        public string ReplicationAosUsername { get; set; }
    }

    public class ReplicationTargetHostSummary
    {
        [DataMember(IsRequired = false)]
        public string ReplicationTargetHostId { get; set; }

        [DataMember]
        public string ReplicationTargetHostAddress { get; set; }

        [DataMember]
        public string ReplicationTargetHostName { get; set; }

        /// <summary>
        /// Host type and operating system are plain ints here, whereas
        /// VirtualMachineReplicationSummary uses the HostType and HostOperatingSystemType enums.
        /// Copying between the two needs an explicit cast.
        /// </summary>
        [DataMember]
        public int ReplicationTargetHostType { get; set; }

        [DataMember]
        public string ReplicationTargetHostDisplayName { get; set; }

        [DataMember]
        public int ReplicationTargetHostOperatingSystemType { get; set; }
    }

    [DataContract]
    public class VirtualMachineReplicationSummary
    {
        /// <summary>
        /// DataContractSerializer does not run constructors when deserializing. A message that
        /// omits HasReplication therefore yields false, not the true set here.
        /// </summary>
        public VirtualMachineReplicationSummary()
        {
            HasReplication = true;
        }

        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string InfrastructureFk { get; set; }

        [DataMember]
        public string LastReplicationJobId { get; set; }

        [DataMember]
        public DateTime? LastReplicationTime { get; set; }

        [DataMember]
        public DateTime? LastSuccessfulReplicationTime { get; set; }

        [DataMember]
        public ReplicationSummaryStatus LastReplicationResult { get; set; }

        [DataMember]
        public BootStatus BootStatus { get; set; }

        [DataMember]
        public string BootedVmId { get; set; }

        [DataMember]
        public ErrorMessage LastOperationError { get; set; }

        [DataMember]
        public string ReplicationTargetHostId { get; set; }

        [DataMember]
        public string ReplicationTargetHostDisplayName { get; set; }

        [DataMember]
        public string ReplicationAosAccountId { get; set; }

        [DataMember]
        public string ReplicationAosUsername { get; set; }

        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public string HostId { get; set; }

        [DataMember]
        public HostType HostType { get; set; }

        [DataMember]
        public HostOperatingSystemType HostOperatingSystemType { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public string HostLabel { get; set; }

        [DataMember]
        public string VirtualMachineName { get; set; }

        [DataMember]
        public string VirtualMachineId { get; set; }

        [DataMember]
        public string VirtualMachineSystemId { get; set; }

        /// <summary>
        /// Nullable, giving three states: null when no value was supplied, otherwise true or false.
        /// </summary>
        [DataMember]
        public bool? CdpEnabled { get; set; }

        /// <summary>
        /// The partial name resolves through the enclosing Lannoto namespace, since this file has
        /// no using for the Cdp namespace.
        /// </summary>
        [DataMember]
        public Vmb.SharedContracts.Data.Cdp.CdpMaxFrequency? CdpFrequency { get; set; }

        [DataMember]
        public bool HasReplication { get; set; }
    }
}
