/*
 * Carries a flat summary of one virtual machine's replication state alongside its host and cluster
 * details. Each property is a [DataMember], so all of them are serialized and the class holds no
 * logic of its own.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
  [DataContract]
  public class SummaryVirtualMachineReplicationBrief
  {
    [DataMember]
    public String Id { get; set; }
    [DataMember]
    public String LastReplicationJobId { get; set; }
    [DataMember]
    public DateTime? LastReplicationTime { get; set; }
    [DataMember]
    public DateTime? LastSuccessfulReplicationTime { get; set; }
    [DataMember]
    public Int32 LastReplicationResult { get; set; }
    [DataMember]
    public Int32 BootStatus { get; set; }
    [DataMember]
    public String BootedVmId { get; set; }
    [DataMember]
    public Boolean ReplicationPaused { get; set; }
    [DataMember]
    public Boolean HasReplication { get; set; }
    [DataMember]
    public String ReplicationTargetHostId { get; set; }
    [DataMember]
    public String ReplicationAosAccountId { get; set; }
    [DataMember]
    public String ReplicationAosUsername { get; set; }
    [DataMember]
    public String BackupSettingsReplicationTargetHostId { get; set; }
    [DataMember]
    public String ClusterId { get; set; }
    [DataMember]
    public String HostId { get; set; }
    [DataMember]
    public Int32 HostType { get; set; }
    [DataMember]
    public Int32 HostOperatingSystemType { get; set; }
    [DataMember]
    public String HostName { get; set; }
    [DataMember]
    public String HostLabel { get; set; }
    [DataMember]
    public String VirtualMachineName { get; set; }
    [DataMember]
    public String VirtualMachineFullyQualifiedName { get; set; }
    [DataMember]
    public String VirtualMachineId { get; set; }
    [DataMember]
    public String VirtualMachineSystemId { get; set; }
    [DataMember]
    public Boolean? CdpEnabled { get; set; }
    [DataMember]
    public Int32 CdpFrequencyMinutes { get; set; }
    [DataMember]
    public Int32 CdpFrequency { get; set; }
  }
}
