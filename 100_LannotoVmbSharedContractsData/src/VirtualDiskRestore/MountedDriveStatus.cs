/*
 * Serializable status record for a mounted virtual disk, naming the owning VM by several IDs, the
 * host, the iSCSI session, the mount status, any error message and the drive letters in use.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.VirtualDiskRestore
{
  [DataContract]
  public class MountedDriveStatus
  {
    [DataMember] public string VirtualMachineId { get; set; }
    [DataMember] public string VirtualMachineSystemId { get; set; }
    [DataMember] public string VirtualMachineClusterId { get; set; }
    [DataMember] public string VirtualMachineHostId { get; set; }
    [DataMember] public string VirtualMachineCustomerId { get; set; }

    [DataMember] public string VirtualDiskIdentifier { get; set; }

    /// <summary>
    /// A Guid value type, so it holds Guid.Empty, not null, when never set.
    /// </summary>
    [DataMember] public System.Guid IscsiSessionGuid { get; set; }
    [DataMember] public string ErrorMessage { get; set; }
    [DataMember] public Data.VirtualDiskRestore.MountStatus Status { get; set; }
    [DataMember] public string VirtualMachineName { get; set; }
    [DataMember] public string HostLabel { get; set; }
    [DataMember] public string PlatformFilename { get; set; }

    /// <summary>
    /// No constructor initializes this list, so it stays null until a caller assigns it.
    /// </summary>
    [DataMember]
    public List<string> DriveLetters { get; set; }

    [DataMember]
    public string MountedDiskId { get; set; }

    [DataMember]
    public string HostID { get; set; }
  }
}
