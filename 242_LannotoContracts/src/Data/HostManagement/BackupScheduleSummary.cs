/*
 * Data contract listing the backup schedule IDs attached to one virtual machine ID.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.HostManagement
{
  [DataContract]
  public class BackupScheduleSummary
  {
    public BackupScheduleSummary()
    {
      // Starts the list empty so callers can add IDs without a null check.
      this.BackupScheduleIds = new List<string>();
    }

    [DataMember]
    public string VirtualMachineId { get; set; }
    [DataMember]
    public List<string> BackupScheduleIds { get; set; }
  }
}
