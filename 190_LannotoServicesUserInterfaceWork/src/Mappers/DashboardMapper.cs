/*
 * Builds the dashboard's quick-setup data from setup-progress flags: while quick setup is
 * incomplete it yields three ordered steps, each with a status worked out from the flags, and once
 * setup is complete it yields an empty step list. The banner version and completion flag are
 * copied through unchanged in either case.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Services.UserInterface.Interface.Dto;
using System.Collections.Generic;

namespace Lannoto.Services.UserInterface.Worker.Mappers
{
    public static class DashboardMapper
    {
        public static DashboardShortcutContainerBrief Map(DashboardShortcuts dashboardShortcuts, bool quickSetupCompleted, int whatsNewBannerDismissedVersion)
        {

            var result = new DashboardShortcutContainerBrief();

            var resultList = new List<DashboardShortcutBrief>();

            // Only an unfinished setup gets the three-step guide; when quickSetupCompleted is true
            // resultList stays the empty list created above, so the container carries no shortcuts
            // rather than null.
            if (!quickSetupCompleted)
            {

                resultList = new List<DashboardShortcutBrief>()
                {
                    new DashboardShortcutBrief()
                    {
                        // Step 1's status comes from HasHosts while its text comes from HostCount,
                        // so the two can disagree; for example HostCount 2 gives "Add Hyper-V /
                        // VMware Host (2 Already Added)".
                        Step = 1,
                        StepText = $"Step 1",
                        Text = dashboardShortcuts.HostCount > 0
                            ? "Add Hyper-V / VMware Host" + $" ({dashboardShortcuts.HostCount} Already Added)"
                            : "Add Hyper-V / VMware Host",
                        Status = dashboardShortcuts.HasHosts
                            ? DashboardShortcutBrief.StepStatus.Completed
                            : DashboardShortcutBrief.StepStatus.Current,
                        Caption =
                            "From here you can choose the Microsoft Hyper-V Host / VMware ESXi / VMware vCenter that you want to back up."
                    },

                    new DashboardShortcutBrief()
                    {
                        Step = 2,
                        StepText = $"Step 2",
                        Text = "Choose Where to Store Backups",
                        Status = dashboardShortcuts.HasHosts && dashboardShortcuts.HasBackupLocations &&
                                 dashboardShortcuts.HasAssignedLocations
                            ? DashboardShortcutBrief.StepStatus.Completed
                            : dashboardShortcuts.HasHosts && (!dashboardShortcuts.HasBackupLocations ||
                                                              !dashboardShortcuts.HasAssignedLocations)
                                ? DashboardShortcutBrief.StepStatus.Current
                                : DashboardShortcutBrief.StepStatus.NotStarted,
                        Caption =
                            "From here you choose storage locations where backups will be stored. You can also choose an Offsite Backup Server where to store copies of the backups offsite."
                    },

                    new DashboardShortcutBrief()
                    {
                        Step = 3,
                        StepText = $"Step 3",
                        Text = "Take First Backup",
                        Status = dashboardShortcuts.HasBackedUp
                            ? DashboardShortcutBrief.StepStatus.Completed
                            : !dashboardShortcuts.HasHosts || !dashboardShortcuts.HasBackupLocations ||
                              !dashboardShortcuts.HasAssignedLocations
                                ? DashboardShortcutBrief.StepStatus.NotStarted
                                : DashboardShortcutBrief.StepStatus.Current,
                        Caption = "Once Step 1 and 2 are configured you can take your first backup. It's quick and easy."
                    }
                };

            }


            // Flags the step states trace to: hosts true, backup locations true, assigned
            // locations false, backed up false gives Step 1 Completed, Step 2 Current (hosts exist
            // but a location is missing) and Step 3 NotStarted. Step 3 is Completed whenever
            // HasBackedUp is true, even if the other flags are false.
            result.WhatsNewBannerDismissedVersion = whatsNewBannerDismissedVersion;
            result.QuickSetupCompleted = quickSetupCompleted;
            result.DashboardShortcuts = resultList;


            return result;

        }
    }
}
