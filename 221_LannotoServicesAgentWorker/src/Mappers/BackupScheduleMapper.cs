/*
 * Converts backup schedules between the shared config type and the brief DTO, in both directions.
 * The instance Map builds a brief from a schedule. It formats the labels and preview through
 * Utilities and turns day-of-week enums into invariant integer strings. When a subscriptions
 * dictionary is given, it also attaches a brief for each subscribed virtual machine, with the host
 * type read through a config unit of work. The static Map parses those strings back, and the
 * collection overload runs the instance Map on each schedule with the same subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Services.Agent.Worker.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using BackupScheduleItem =
	Lannoto.Vmb.SharedContracts.Data.Config.BackupSchedule;

namespace Lannoto.Services.Agent.Worker.Mappers
{
	public class BackupScheduleMapper
	{
		/// <summary>
		/// Supplies the config unit of work, used only for the host-type lookups of subscribed
		/// virtual machines.
		/// </summary>
		private readonly IConfig _config;

		public BackupScheduleMapper(IConfig config)
		{
			_config = config;
		}

		public BackupScheduleItemBrief Map(
			BackupScheduleItem backupSchedule,
			Dictionary<BackupScheduleItem, List<VirtualMachineBase>> subscriptions)
		{
			// Both are out parameters of FormatScheduleLabel; because initializer assignments run
			// in order, Label is set first and PrimaryLabel and SecondaryLabel then read the
			// filled values. FollowWithOffsite is true for a Daily schedule with at least one
			// secondary day, or for any other type with SecondaryMonthly set, so Daily with no
			// secondary days gives false even if SecondaryMonthly is true.
			string primaryLabel;
			string secondaryLabel;
			BackupScheduleItemBrief ret = new BackupScheduleItemBrief()
			{
				Id = backupSchedule.ID,
				Label = Utilities.FormatScheduleLabel(backupSchedule, out primaryLabel, out secondaryLabel),
				PrimaryLabel = primaryLabel,
				SecondaryLabel = secondaryLabel,
				Selected = false,
				DayOfMonth = backupSchedule.DayOfMonth,
				Enabled = backupSchedule.Enabled,
				Cmc = backupSchedule.Cmc,
				IsDefault = backupSchedule.IsDefault,
				ScheduleType = Enum.GetName(typeof(ScheduleType), backupSchedule.ScheduleType),
				SecondaryMonthly = backupSchedule.SecondaryMonthly,
				StartTime = backupSchedule.StartTime.ToString(),
				Preview = Utilities.FormatSchedulePreview(new List<BackupScheduleItem>
				{
					backupSchedule
				}),
				SubscriberCount = backupSchedule.SubscriberCount,
				FollowWithOffsite =
					(backupSchedule.ScheduleType == ScheduleType.Daily &&
					 backupSchedule.SecondaryDays.Any())
					||
					(backupSchedule.ScheduleType != ScheduleType.Daily && backupSchedule.SecondaryMonthly)
			};

			// Each day is stored as its numeric enum value in invariant culture, so
			// DayOfWeek.Monday becomes "1", which the static Map reads back with Convert.ToInt16.
			foreach (DayOfWeek day in backupSchedule.PrimaryDays)
			{
				ret.PrimaryDays.Add(((int)day).ToString(CultureInfo.InvariantCulture));
			}

			foreach (DayOfWeek day in backupSchedule.SecondaryDays)
			{
				ret.SecondaryDays.Add(((int)day).ToString(CultureInfo.InvariantCulture));
			}

			// With no dictionary, no virtual machines are attached.
			if (subscriptions != null)
			{
				// Keys are matched by ID rather than by reference, so another instance of the same
				// schedule still finds its subscriptions; if several keys share an ID, the first
				// one wins.
				BackupScheduleItem sub = subscriptions.Keys
					.FirstOrDefault(x => x.ID == backupSchedule.ID);

				if (sub != null)
				{
					List<VirtualMachineBase> vms = subscriptions[sub];

					// One unit of work serves every host-type lookup in the loop and is disposed
					// after the loop.
					using (IConfigUow uow = _config.GetConfigUow(true))
					{
						// Machines are added in VirtualMachineName order.
						foreach (VirtualMachineBase vm in vms.OrderBy(x => x.VirtualMachineName))
						{
							SummaryVirtualMachineBrief summaryVirtualMachineBrief = VirtualMachineSummaryMapper.MapVirtualMachine(vm, vm.HostLabel, subscriptions, null);

							summaryVirtualMachineBrief.HostType = (int)uow.VirtualMachines.GetHostType(summaryVirtualMachineBrief.VirtualMachineId);

							ret.VirtualMachines.Add(summaryVirtualMachineBrief);
						}
					}
				}
			}

			return ret;
		}

		/// <summary>
		/// ScheduleType must be an enum name, StartTime a TimeSpan string and each day a numeric
		/// string, or Enum.Parse, TimeSpan.Parse or Convert.ToInt16 throws. Labels, preview and
		/// virtual machines are not carried back.
		/// </summary>
		public static BackupScheduleItem Map(BackupScheduleItemBrief backupScheduleItemBrief)
		{
			return new BackupScheduleItem
			{
				ID = backupScheduleItemBrief.Id,
				DayOfMonth = backupScheduleItemBrief.DayOfMonth,
				Enabled = backupScheduleItemBrief.Enabled,
				ScheduleType =
					(ScheduleType)
						Enum.Parse(typeof(ScheduleType), backupScheduleItemBrief.ScheduleType),
				SecondaryMonthly = backupScheduleItemBrief.SecondaryMonthly,
				StartTime = TimeSpan.Parse(backupScheduleItemBrief.StartTime),
				PrimaryDays =
					backupScheduleItemBrief.PrimaryDays.Select(day => (DayOfWeek)Convert.ToInt16(day)).ToList(),
				SecondaryDays =
					backupScheduleItemBrief.SecondaryDays.Select(day => (DayOfWeek)Convert.ToInt16(day)).ToList(),
				SubscriberCount = backupScheduleItemBrief.SubscriberCount,
				Cmc = backupScheduleItemBrief.Cmc,
				IsDefault = backupScheduleItemBrief.IsDefault,
			};
		}

		/// <summary>
		/// ToList maps every schedule at once, so each Map call runs once and not again on each
		/// enumeration.
		/// </summary>
		public IEnumerable<BackupScheduleItemBrief> Map(
			IEnumerable<BackupScheduleItem> backupSchedule,
			Dictionary<BackupScheduleItem, List<VirtualMachineBase>> subscriptions)
		{
			return
				backupSchedule
					.Select(schedule => Map(schedule, subscriptions))
					.ToList();
		}
	}
}
