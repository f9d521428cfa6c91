/*
 * Turns one group of virtual machines sharing a start time into an upcoming-event brief. Map first
 * builds the formatted start and "name (host)" labels, then derives the operation heading and
 * summary from those labels, and marks the event highlighted when it starts within 24 hours. A
 * null start time is shown through FormatDateTime but stored as the current time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.UI.Service.Helpers;
using Lannoto.UI.Service.Interface.Dto;

namespace Lannoto.UI.Service.Mappers
{
    public static class UpcomingEventMapper
    {
        public static UpcomingEventBrief Map(KeyValuePair<DateTime?, List<VirtualMachineSummary>> upcomingEvent, UpcomingEventType upcomingEventType)
        {
            // Each label prefers the host label and uses the host name only when the label is null
            // or empty, e.g. "web01 (hv-a)".
            var upcomingEventBrief = new UpcomingEventBrief
            {
                EventStartString = Utilities.FormatDateTime(upcomingEvent.Key, string.Empty, false, false, false),
                EventStart = upcomingEvent.Key.HasValue ? upcomingEvent.Key.Value : DateTime.Now,
                VirtualMachineNames =
                    (from x in upcomingEvent.Value
                    select string.Format("{0} ({1})", x.VirtualMachineName, string.IsNullOrEmpty(x.HostLabel) ? (x.HostName) : x.HostLabel)).ToList()
            };

            upcomingEventBrief.EventOperation = MapOperation(upcomingEventType, upcomingEventBrief.VirtualMachineNames.Count());

            upcomingEventBrief.EventSummary = MapSummary(upcomingEventType, upcomingEventBrief.VirtualMachineNames);

            // A past or null start gives a zero or negative span, which is also at most 24 hours,
            // so such events are highlighted.
            var hoursTillEvent = upcomingEventBrief.EventStart - DateTime.Now;
            upcomingEventBrief.Highlighted = hoursTillEvent.TotalHours <= 24;

            return upcomingEventBrief;
        }

        /// <summary>
        /// Example with BackupOnly and names A, B, C: A and B are appended as "A, B, ", then C
        /// trims the trailing comma and gives "Backup of A, B and 1 other Virtual Machine(s)." With
        /// only A and B the final trim gives "Backup of A, B". Unknown types start from an empty
        /// prefix.
        /// </summary>
        private static string MapSummary(UpcomingEventType upcomingEventType, List<string> virtualMachineNames)
        {
            var eventInformationBuilder = string.Empty;

            switch (upcomingEventType)
            {
                case UpcomingEventType.BackupOnly:
                    eventInformationBuilder = "Backup of ";
                    break;
                case UpcomingEventType.OffsiteCopyOnly:
                    eventInformationBuilder = "Offsite Copy of ";
                    break;
                case UpcomingEventType.BackupFollowedByOffsiteCopy:
                    eventInformationBuilder = "Backup followed by an Offsite Copy of ";
                    break;
            }

            var i = 0;

            foreach (var virtualMachineName in virtualMachineNames)
            {
                if (i < 2)
                {
                    eventInformationBuilder += string.Format("{0}, ", virtualMachineName);
                    i++;
                }
                else
                {
                    // Trimming spaces and then commas removes the trailing ", " before the count
                    // of remaining machines is appended.
                    eventInformationBuilder =
                        eventInformationBuilder.Trim(' ').Trim(',');
                    eventInformationBuilder +=
                        string.Format(" and {0} other Virtual Machine(s).",
                            virtualMachineNames.Count() - i);
                    break;
                }
            }
            return eventInformationBuilder.Trim(' ').Trim(',');
        }

        /// <summary>
        /// Counts above one use the plural; zero and one both use the singular, e.g. "Backup of 0
        /// Virtual Machine starting ". Unknown event types return an empty string.
        /// </summary>
        private static string MapOperation(UpcomingEventType upcomingEventType, int virtualMachineCount)
        {
            switch( upcomingEventType)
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
