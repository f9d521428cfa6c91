/*
 * Builds the dashboard's quick-setup view model from precomputed shortcut flags and user settings.
 * A single static method turns the DashboardShortcuts flags into three ordered steps, each
 * Pending, Completed or Disabled. It then wraps the steps with the quick-setup and what's-new
 * banner values. Once quick setup is completed, no steps are produced.
 */
using System.Collections.Generic;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Dto;

namespace Lannoto.Services.Agent.Worker.Mappers
{
    public static class DashboardMapper
    {
        public static DashboardShortcutContainerBrief Map(DashboardShortcuts dashboardShortcuts, bool quickSetupCompleted, int whatsNewBannerDismissedVersion)
        {
            var dashboardShortcutContainerBrief = new DashboardShortcutContainerBrief();
            // Starts empty so that a completed quick setup returns an empty list rather than null.
            var shortcutBriefs = new List<DashboardShortcutBrief>();

            if (!quickSetupCompleted)
            {
                // Later steps unlock in order. Step 2 is Disabled until hosts exist, Pending while
                // storage locations or their assignment are missing, and Completed once all three
                // flags hold. Step 3 is Completed as soon as HasBackedUp is set, even if earlier
                // flags are false; otherwise it stays Disabled until step 2's conditions are met.
                // Example: hosts and locations present but none assigned gives step 2 Pending and
                // step 3 Disabled.
                shortcutBriefs = new List<DashboardShortcutBrief>()
                {
                    new DashboardShortcutBrief()
                    {
                        // Text uses the number from HostCount, so 3 gives "Add Host (3 Already
                        // Added)", while the status comes from HasHosts.
                        Step = 1,
                        StepText = "Step 1",
                        Text = dashboardShortcuts.HostCount > 0
                            ? "Add Host" + string.Format(" ({0} Already Added)", dashboardShortcuts.HostCount)
                            : "Add Host",
                        Status = (!dashboardShortcuts.HasHosts) ?  ShortcutStatus.Pending : ShortcutStatus.Completed,
                        Caption =
                            "From here, you can choose and configure the host that you want to back up."
                    },
                    new DashboardShortcutBrief()
                    {
                        Step = 2,
                        StepText = "Step 2",
                        Text = "Choose Where to Store Backups",
                        Status =
                            dashboardShortcuts.HasHosts && dashboardShortcuts.HasBackupLocations && dashboardShortcuts.HasAssignedLocations
                                ? ShortcutStatus.Completed
                                : (dashboardShortcuts.HasHosts && (!dashboardShortcuts.HasBackupLocations ||
                                                                   !dashboardShortcuts.HasAssignedLocations))
                                    ? ShortcutStatus.Pending
                                    : ShortcutStatus.Disabled,
                        Caption =
                            "From here you choose storage locations where backups will be stored. You can also choose an Offsite Backup Server where to store copies of the backups offsite."
                    },
                    new DashboardShortcutBrief()
                    {
                        Step = 3,
                        StepText = "Step 3",
                        Text = "Take First Backup",
                        Status = dashboardShortcuts.HasBackedUp
                            ? ShortcutStatus.Completed
                            : (!dashboardShortcuts.HasHosts || !dashboardShortcuts.HasBackupLocations ||
                               !dashboardShortcuts.HasAssignedLocations)
                                ? ShortcutStatus.Disabled
                                : ShortcutStatus.Pending,
                        Caption = "Once Step 1 and 2 are configured you can take your first backup. It's quick and easy."
                    }
                };
            }

            // The banner version and completion flag are copied through unchanged in both
            // branches.
            dashboardShortcutContainerBrief.WhatsNewBannerDismissedVersion = whatsNewBannerDismissedVersion;
            dashboardShortcutContainerBrief.QuickSetupCompleted = quickSetupCompleted;
            dashboardShortcutContainerBrief.DashboardShortcuts =  shortcutBriefs;
            return dashboardShortcutContainerBrief;
        }
    }
}
