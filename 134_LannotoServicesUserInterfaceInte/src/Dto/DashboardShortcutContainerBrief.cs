/*
 * Bundles the dashboard shortcut list with a quick-setup-completed flag and the version number at
 * which the what's-new banner was dismissed.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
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
