/*
 * Turns setup-progress flags into three ordered dashboard shortcuts (add hosts, choose backup
 * storage, take the first backup), each with a label, a caption and a Completed, Ongoing or
 * Incomplete status. The statuses are chained. Step 2 cannot leave Incomplete until hosts exist.
 * Step 3 stays Incomplete until hosts, backup locations and assigned locations all exist, unless a
 * backup has already been taken.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.UI.Service.Interface.Dto;
using System.Collections.Generic;

namespace Lannoto.UI.Service.Mappers
{
    public static class DashboardMapper
    {
        /// <summary>
        /// Returns a new list on every call, always holding exactly three entries in step order.
        /// </summary>
        public static List<DashboardShortcutBrief> Map(DashboardShortcuts dashboardShortcuts, bool vmWareEnabled)
        {
            // vmWareEnabled only changes the step 1 label and caption; steps 2 and 3 read the same
            // either way.
            var step1Label = vmWareEnabled ? "Add Hyper-V / VMware Host" : "Add Microsoft Hyper-V Host";
            var step1Caption = vmWareEnabled 
                ? "From here you can choose the Microsoft Hyper-V Host / VMware ESXi / VMware vCenter that you want to back up."
                : "From here you can choose the Microsoft Hyper-V Hosts that you want to back up.";

            // Step 2 is Completed when HasHosts, HasBackupLocations and HasAssignedLocations are
            // all true. It is Ongoing when HasHosts is true but either location flag is false, and
            // Incomplete when HasHosts is false. Step 3 is Completed whenever HasBackedUp is true,
            // even if other flags are false. Otherwise it is Incomplete if any of those three
            // prerequisites is false, else Ongoing.
            var dashboardShortcutsBrief = new List<DashboardShortcutBrief>
            {
                new DashboardShortcutBrief
                {
                    // The count suffix follows HostCount, but the status follows HasHosts. For
                    // example, HostCount 2 with VMware off gives "Add Microsoft Hyper-V Host (2
                    // Already Added)".
                    Step = 1,
                    StepText = "Step 1",
                    Text = dashboardShortcuts.HostCount > 0 ? string.Format(step1Label + " ({0} Already Added)", dashboardShortcuts.HostCount) : step1Label,
                    Status =
                        dashboardShortcuts.HasHosts ? DashboardShortcutStatus.Completed : DashboardShortcutStatus.Ongoing,
                    Caption =
                        step1Caption
                },
                new DashboardShortcutBrief
                {
                    Step = 2,
                    StepText = "Step 2",
                    Text = "Choose Where to Store Backups",
                    Status = dashboardShortcuts.HasHosts && dashboardShortcuts.HasBackupLocations && dashboardShortcuts.HasAssignedLocations
                        ? DashboardShortcutStatus.Completed
                        : dashboardShortcuts.HasHosts && (!dashboardShortcuts.HasBackupLocations  || !dashboardShortcuts.HasAssignedLocations)
                            ? DashboardShortcutStatus.Ongoing
                            : DashboardShortcutStatus.Incomplete,
                    Caption =
                        "From here you choose storage locations where backups will be stored. You can also choose an offsite server where to store copies of the backups offsite."
                },
                new DashboardShortcutBrief
                {
                    Step = 3,
                    StepText = "Step 3",
                    Text = "Take First Backup",
                    Status = dashboardShortcuts.HasBackedUp
                        ? DashboardShortcutStatus.Completed
                        : !dashboardShortcuts.HasHosts || !dashboardShortcuts.HasBackupLocations
                            || !dashboardShortcuts.HasAssignedLocations
                            ? DashboardShortcutStatus.Incomplete
                            : DashboardShortcutStatus.Ongoing,
                    Caption =
                        "Once Step 1 and 2 are configured you can take your first backup. It's quick and easy."
                }
            };

            return dashboardShortcutsBrief;
        }
    }
}
