/*
 * Data contract tying a virtual machine ID to one primary backup location pool ID and a list of
 * secondary pool IDs, which stays null unless set.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.HostManagement
{
  [DataContract]
  public class BackupLocationsSummary
  {
    [DataMember]
    public string VirtualMachineId { get; set; }
    [DataMember]
    public string PrimaryBackupLocationPoolId { get; set; }
    [DataMember]
    public List<string> SecondaryBackupLocationPoolIds { get; set; }
  }
}
