/*
 * Turns one upcoming-event group, a nullable start time paired with its virtual machines, into a
 * display brief. The brief holds a formatted start, a name list, an operation headline, a summary
 * sentence and a highlight flag. Map formats each machine as "name (host)" first, and MapOperation
 * and MapSummary then work from that list.
 */
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Dto;
using Lannoto.Services.Agent.Worker.Helpers;

namespace Lannoto.Services.Agent.Worker.Mappers
{
    public static class UpcomingEventMapper
    {
        public static UpcomingEventBrief Map(KeyValuePair<System.DateTime?, List<VirtualMachineSummary>> upcomingEvent, UpcomingEventType upcomingEventType)
        {
            // Each name shows the host label, or the host name when the label is null or empty,
            // e.g. "Web01 (HostA)". A null start falls back to the current time, which also makes
            // Highlighted true below.
            UpcomingEventBrief upcomingEventBrief = new UpcomingEventBrief
            {
                EventStartString = Utilities.FormatDateTime(upcomingEvent.Key, string.Empty, false, false, false),
                EventStart = upcomingEvent.Key ?? System.DateTime.Now,
                VirtualMachineNames = upcomingEvent.Value.Select(x => string.Format("{0} ({1})", x.VirtualMachineName, string.IsNullOrEmpty(x.HostLabel) ? x.HostName : x.HostLabel)).ToList()
            };

            upcomingEventBrief.EventOperation = MapOperation(upcomingEventType, upcomingEventBrief.VirtualMachineNames.Count());
            upcomingEventBrief.EventSummary = MapSummary(upcomingEventType, upcomingEventBrief.VirtualMachineNames);
            // True when the start is at most 24 hours away, including starts already past, whose
            // difference is negative.
            upcomingEventBrief.Highlighted = (upcomingEventBrief.EventStart - System.DateTime.Now).TotalHours <= 24;

            return upcomingEventBrief;
        }

        /// <summary>
        /// Lists at most two names after the type prefix. A, B, C, D gives "Backup of A, B and 2
        /// other Virtual Machine(s).", and A, B gives "Backup of A, B". An unknown type gives no
        /// prefix.
        /// </summary>
        static string MapSummary(UpcomingEventType upcomingEventType, List<string> virtualMachineNames)
        {
            string summary = string.Empty;

            switch (upcomingEventType)
            {
                case UpcomingEventType.BackupOnly:
                    summary = "Backup of ";
                    break;
                case UpcomingEventType.OffsiteCopyOnly:
                    summary = "Offsite Copy of ";
                    break;
                case UpcomingEventType.BackupFollowedByOffsiteCopy:
                    summary = "Backup followed by an Offsite Copy of ";
                    break;
            }

            int counter = 0;
            foreach (string vmName in virtualMachineNames)
            {
                if (counter < 2)
                {
                    summary += string.Format("{0}, ", vmName);
                    counter++;
                }
                else
                {
                    // Strips the trailing ", " before appending the remainder, which is the total
                    // count minus the two names already listed.
                    summary = summary.Trim(' ').Trim(',');
                    summary += string.Format(" and {0} other Virtual Machine(s).", virtualMachineNames.Count() - counter);
                    break;
                }
            }

            return summary.Trim(' ').Trim(',');
        }

        /// <summary>
        /// Only counts above 1 take the plural, so 1 gives "Backup of 1 Virtual Machine starting ".
        /// Each string ends with "starting " including its trailing space, and an unknown type
        /// gives an empty string.
        /// </summary>
        static string MapOperation(UpcomingEventType upcomingEventType, int virtualMachineCount)
        {
            switch (upcomingEventType)
            {
                case UpcomingEventType.BackupOnly:
                    return string.Format("Backup of {0} {1} starting ", virtualMachineCount, virtualMachineCount > 1 ? "Virtual Machines" : "Virtual Machine");
                case UpcomingEventType.OffsiteCopyOnly:
                    return string.Format("Offsite Copy of {0} {1} starting ", virtualMachineCount, virtualMachineCount > 1 ? "Virtual Machines" : "Virtual Machine");
                case UpcomingEventType.BackupFollowedByOffsiteCopy:
                    return string.Format("Backup followed by an Offsite Copy of {0} {1}  starting ", virtualMachineCount, virtualMachineCount > 1 ? "Virtual Machines" : "Virtual Machine");
                default:
                    return string.Empty;
            }
        }
    }
}
