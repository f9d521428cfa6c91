/*
 * Groups the dashboard shortcuts with whether quick setup is completed and the version at which
 * the what's-new banner was dismissed.
 */
namespace Lannoto.Contracts.Dto
{
  using System.Collections.Generic;
  using System.Runtime.Serialization;

  [DataContract]
  public class DashboardShortcutContainerBrief
  {
    [DataMember]
    public bool QuickSetupCompleted { get; set; }

    [DataMember]
    public int WhatsNewBannerDismissedVersion { get; set; }

    [DataMember]
    public List<DashboardShortcutBrief> DashboardShortcuts { get; set; }
  }
}
