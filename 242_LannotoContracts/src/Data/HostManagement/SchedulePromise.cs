using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.HostManagement
{
  /// <summary>
  /// Used in the mobile app to show whether the schedule is working or not.
  /// </summary>
  [DataContract]
  public class SchedulePromise
  {
    [DataMember]
    public string VirtualMachineId { get; set; }

    /// <summary>
    /// Both promise dates are non-nullable, so an unset value is DateTime.MinValue rather than
    /// null.
    /// </summary>
    [DataMember]
    public DateTime NextBackupPromise { get; set; }

    [DataMember]
    public DateTime NextOffsiteCopyPromise { get; set; }
  }
}
