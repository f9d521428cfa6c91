/*
 * Carries one backup schedule as a serializable data contract: its id and labels, primary and
 * secondary day lists, a start time and schedule type held as strings, a day of month, preview
 * strings, a subscriber count and the linked virtual machines. It also carries user-interface
 * flags such as selected, enabled, marked for edit or deletion, and filtered out.
 */
namespace Lannoto.Contracts.Dto
{
  using System.Collections.Generic;
  using System.Runtime.Serialization;

  [DataContract]
  public class BackupScheduleItemBrief
  {
    /// <summary>
    /// Every list starts empty rather than null, so code can add to PrimaryDays, SecondaryDays,
    /// Preview and VirtualMachines on a new instance at once. Setting SubscriberCount to 0 only
    /// restates the int default.
    /// </summary>
    public BackupScheduleItemBrief()
    {
      this.PrimaryDays = new List<string>();
      this.SecondaryDays = new List<string>();
      this.Preview = new List<string>();
      this.SubscriberCount = 0;
      this.VirtualMachines = new List<SummaryVirtualMachineBrief>();
    }

    [DataMember] public string Id { get; set; }

    [DataMember] public string Label { get; set; }

    [DataMember] public string PrimaryLabel { get; set; }

    [DataMember] public string SecondaryLabel { get; set; }

    [DataMember] public bool Selected { get; set; }

    [DataMember] public List<string> PrimaryDays { get; set; }

    [DataMember] public List<string> SecondaryDays { get; set; }

    [DataMember] public string StartTime { get; set; }

    [DataMember] public string ScheduleType { get; set; }

    [DataMember] public bool Enabled { get; set; }

    [DataMember] public int DayOfMonth { get; set; }

    [DataMember] public bool SecondaryMonthly { get; set; }

    [DataMember] public List<string> Preview { get; set; }

    [DataMember] public int SubscriberCount { get; set; }

    [DataMember] public List<SummaryVirtualMachineBrief> VirtualMachines { get; set; }

    [DataMember] public bool MarkedForDeletion { get; set; }

    [DataMember] public bool MarkedForEdit { get; set; }

    [DataMember] public bool FilteredOut { get; set; }

    [DataMember] public bool FollowWithOffsite { get; set; }

    [DataMember] public bool Cmc { get; set; }

    [DataMember] public bool IsDefault { get; set; }
  }
}
