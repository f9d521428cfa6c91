/*
 * Turns a group of virtual machines that share a scheduled start time into an UpcomingEventBrief
 * for display. Map builds the date string, the start time and a "name (label or host)" entry per
 * machine. It passes the name list to MapOperation for a headline based on the count, and to
 * MapSummary for a line that names at most two machines. Finally it flags the event when it starts
 * within a day.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
namespace Lannoto.Services.UserInterface.Worker.Mappers
{
	public static class UpcomingEventMapper
	{
		public static UpcomingEventBrief Map(KeyValuePair<DateTime?, List<Lannoto.Contracts.Data.HostManagement.VirtualMachineSummary>> upcomingEvent, UpcomingEventType upcomingEventType)
		{
			var eachUpcomingEvent = new UpcomingEventBrief
			{
				EventStartString = Utilities.FormatDateTime(upcomingEvent.Key, string.Empty, false, false, false),
				EventStart = upcomingEvent.Key ?? DateTime.Now,
				VirtualMachineNames = upcomingEvent.Value.Select(x => string.Format("{0} ({1})", x.VirtualMachineName, string.IsNullOrEmpty(x.HostLabel) ? x.HostName : x.HostLabel)).ToList()
			};
			eachUpcomingEvent.EventOperation = MapOperation(upcomingEventType, eachUpcomingEvent.VirtualMachineNames.Count());
			eachUpcomingEvent.EventSummary = MapSummary(upcomingEventType, eachUpcomingEvent.VirtualMachineNames);
			var timeDifference = eachUpcomingEvent.EventStart - DateTime.Now;
			// Events already in the past give a negative difference and are also highlighted.
			eachUpcomingEvent.Highlighted = timeDifference.TotalHours <= 24;
			return eachUpcomingEvent;
		}
		private static string MapSummary(UpcomingEventType upcomingEventType, List<string> virtualMachineNames)
		{
			var brief = string.Empty;
			switch(upcomingEventType)
			{
				case UpcomingEventType.BackupOnly:
					brief = "Backup of ";
					break;
				case UpcomingEventType.OffsiteCopyOnly:
					brief = "Offsite Copy of ";
					break;
				case UpcomingEventType.BackupFollowedByOffsiteCopy:
					brief = "Backup followed by an Offsite Copy of ";
					break;
			}
			int vmCount = 0;
			foreach(var name in virtualMachineNames)
			{
				// Only the first two names are listed; on reaching the third, the trailing ", " is
				// trimmed and the rest are counted, e.g. five names give "Backup of A, B and 3
				// other Virtual Machine(s)."
				if(vmCount < 2)
				{
					brief += $"{name}, ";
					vmCount++;
					continue;
				}
				brief = brief.Trim(' ').Trim(',');
				brief += $" and {virtualMachineNames.Count() - vmCount} other Virtual Machine(s).";
				break;
			}
			// Strips the trailing ", " left when two or fewer names were added, e.g. "Backup of A,
			// " becomes "Backup of A".
			return brief.Trim(' ').Trim(',');
		}
		private static string MapOperation(UpcomingEventType upcomingEventType, int virtualMachineCount)
		{
			switch(upcomingEventType)
			{
				case UpcomingEventType.BackupOnly:
					// The plural form is used only when the count exceeds one.
					return $"Backup of {virtualMachineCount} {(virtualMachineCount > 1 ? "Virtual Machines" : "Virtual Machine")} starting ";
				case UpcomingEventType.OffsiteCopyOnly:
					return $"Offsite Copy of {virtualMachineCount} {(virtualMachineCount > 1 ? "Virtual Machines" : "Virtual Machine")} starting ";
				case UpcomingEventType.BackupFollowedByOffsiteCopy:
					return $"Backup followed by an Offsite Copy of {virtualMachineCount} {(virtualMachineCount > 1 ? "Virtual Machines" : "Virtual Machine")}  starting ";
				default:
					return string.Empty;
			}
		}
	}
}
