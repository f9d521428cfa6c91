/*
 * Converts sandbox restore settings in both directions between the string-and-integer
 * SandboxRestoreSettingBrief DTO and the config SandboxRestoreSetting with its nested
 * BackupSchedule. The brief-to-setting overload parses enums, times and day numbers and derives
 * the primary job type from the restore type. The setting-to-brief overload turns those values
 * back into strings, builds the schedule labels and preview, unpacks the credential object into
 * flat fields and, when a subscription dictionary is given, adds the matching virtual machines.
 * The collection overload runs the brief-to-setting mapping over each element.
 */
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Data.SandboxRestore;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Config = Lannoto.Contracts.Data.Config;
using System;
using System.Globalization;

namespace Lannoto.Services.UserInterface.Worker.Mappers
{
    public static class SandboxRestoreSettingMapper
    {
        /// <summary>
        /// SandboxRestoreType, ScheduleType and StartTime are parsed from strings. Enum.Parse is
        /// case-sensitive here and throws on unknown names, and TimeSpan.Parse throws on bad times.
        /// PrimaryDays and SecondaryDays must not be null. Credentials for an unconfigured host are
        /// a plaintext user account when HostType is Esx, and network credentials otherwise. Ebr
        /// selects the file-restore job, and any other type selects the USBR validation job.
        /// </summary>
        public static Config.SandboxRestoreSetting Map(SandboxRestoreSettingBrief sandboxRestoreSettingBrief)
        {
            // Parsed once up front because the restore type also picks the job type inside the
            // nested schedule. A bad name throws here, before any part of the setting is built.
            var sandboxRestoreType = (SandboxRestoreType)Enum.Parse(typeof(SandboxRestoreType), sandboxRestoreSettingBrief.SandboxRestoreType);
            // Day strings become DayOfWeek through their number, so PrimaryDays ["1","5"] gives
            // Monday and Friday. HostType goes straight onto ScheduleHostType as the enum and also
            // picks the credential class. Ebr yields SandboxRestoreEbr with SandboxRestoreFiles;
            // every other type yields SandboxRestoreUsbr with SandboxRestoreValidation.
            return new Config.SandboxRestoreSetting
            {
                ID = sandboxRestoreSettingBrief.Id,
                AutoDelayDays = sandboxRestoreSettingBrief.AutoDelayDays,
                Comments = sandboxRestoreSettingBrief.Comments,
                RestoreToHostId = sandboxRestoreSettingBrief.RestoreToHostId,
                RestoreToHostName = sandboxRestoreSettingBrief.RestoreToHostName,
                RestoreToHostLabel = sandboxRestoreSettingBrief.RestoreToHostLabel,
                RestoreToUnconfiguredHostAddress = sandboxRestoreSettingBrief.RestoreToUnconfiguredHostAddress,
                RestoreToUnconfiguredHostAuthToken = sandboxRestoreSettingBrief.RestoreToUnconfiguredHostAuthToken,
                RestoreToUnconfiguredHostLabel = sandboxRestoreSettingBrief.RestoreToUnconfiguredHostLabel,
                RestoreToUnconfiguredHostName = sandboxRestoreSettingBrief.RestoreToUnconfiguredHostName,
                RestoreToUnconfiguredHostCredentials = sandboxRestoreSettingBrief.HostType == (int)HostType.Esx ? new UserAccountCredential(sandboxRestoreSettingBrief.RestoreToUnconfiguredCredentialsId, sandboxRestoreSettingBrief.RestoreToUnconfiguredUsername, sandboxRestoreSettingBrief.RestoreToUnconfiguredPassword, HashType.Plaintext, 0, true) : new NetworkCredential(sandboxRestoreSettingBrief.RestoreToUnconfiguredCredentialsId, sandboxRestoreSettingBrief.RestoreToUnconfiguredUsername, sandboxRestoreSettingBrief.RestoreToUnconfiguredPassword, sandboxRestoreSettingBrief.RestoreToUnconfiguredDomain),
                RestoreToUnconfiguredHostPorts = sandboxRestoreSettingBrief.RestoreToUnconfiguredPorts,
                RestoreToUnconfiguredHostSsoAddress = sandboxRestoreSettingBrief.RestoreToUnconfiguredSsoAddress,
                RestoreToLocation = sandboxRestoreSettingBrief.RestoreToLocation,
                RestoreToDatastore = sandboxRestoreSettingBrief.RestoreToDatastore,
                SandboxRestoreType = (SandboxRestoreType)Enum.Parse(typeof(SandboxRestoreType), sandboxRestoreSettingBrief.SandboxRestoreType),
                BackupSchedule = new BackupSchedule
                {
                    ID = sandboxRestoreSettingBrief.BackupScheduleId,
                    DayOfMonth = sandboxRestoreSettingBrief.DayOfMonth,
                    Enabled = sandboxRestoreSettingBrief.Enabled,
                    ScheduleType = (ScheduleType)Enum.Parse(typeof(ScheduleType), sandboxRestoreSettingBrief.ScheduleType),
                    SecondaryMonthly = sandboxRestoreSettingBrief.SecondaryMonthly,
                    StartTime = TimeSpan.Parse(sandboxRestoreSettingBrief.StartTime),
                    PrimaryDays = sandboxRestoreSettingBrief.PrimaryDays.Select(day => (DayOfWeek) Convert.ToInt16(day)).ToList(),
                    SecondaryDays = sandboxRestoreSettingBrief.SecondaryDays.Select(day => (DayOfWeek) Convert.ToInt16(day)).ToList(),
                    ScheduleHostType = (HostType) sandboxRestoreSettingBrief.HostType,
                    SubscriberCount = sandboxRestoreSettingBrief.SubscriberCount,
                    PrimaryJobType = new JobType
                    {
                        OperationType = sandboxRestoreType == SandboxRestoreType.Ebr ? JobOperationType.SandboxRestoreEbr : JobOperationType.SandboxRestoreUsbr,
                        SubOperationType = sandboxRestoreType == SandboxRestoreType.Ebr ? JobSubOperationType.SandboxRestoreFiles : JobSubOperationType.SandboxRestoreValidation
                    }
                }
            };
        }

        /// <summary>
        /// Builds the brief the interface shows from a stored setting. BackupSchedule is
        /// dereferenced throughout, so it must not be null. Selected always starts false. The log
        /// provider is only passed on to the schedule preview formatter. Subscriptions may be null,
        /// in which case no virtual machines are added.
        /// </summary>
        public static SandboxRestoreSettingBrief Map(Config.SandboxRestoreSetting sandboxRestoreSetting, Dictionary<Config.SandboxRestoreSetting, List<VirtualMachineBase>> subscriptions, ILogProvider logProvider)
        {
            // FormatScheduleLabel fills primaryLabel and secondaryLabel through out parameters
            // while Label is assigned, so those two properties must come after Label in this
            // initializer. Enum.GetName and StartTime.ToString give strings that the
            // brief-to-setting overload parses back, for example 02:30 becomes "02:30:00". Null
            // ports become an empty list.
            var sandboxRestoreSettingBrief = new SandboxRestoreSettingBrief
            {
                Id = sandboxRestoreSetting.ID,
                BackupScheduleId = sandboxRestoreSetting.BackupSchedule.ID,
                Label = Utilities.FormatScheduleLabel(sandboxRestoreSetting.BackupSchedule, out var primaryLabel, out var secondaryLabel),
                PrimaryLabel = primaryLabel,
                SecondaryLabel = secondaryLabel,
                Selected = false,
                DayOfMonth = sandboxRestoreSetting.BackupSchedule.DayOfMonth,
                Enabled = sandboxRestoreSetting.BackupSchedule.Enabled,
                ScheduleType = Enum.GetName(typeof(ScheduleType), sandboxRestoreSetting.BackupSchedule.ScheduleType),
                SecondaryMonthly = sandboxRestoreSetting.BackupSchedule.SecondaryMonthly,
                StartTime = sandboxRestoreSetting.BackupSchedule.StartTime.ToString(),
                Preview = Utilities.FormatSchedulePreview(new List<BackupSchedule>() { sandboxRestoreSetting.BackupSchedule }, logProvider),
                SubscriberCount = sandboxRestoreSetting.BackupSchedule.SubscriberCount,
                AutoDelayDays = sandboxRestoreSetting.AutoDelayDays,
                Comments = sandboxRestoreSetting.Comments,
                RestoreToHostId = sandboxRestoreSetting.RestoreToHostId,
                RestoreToHostName = sandboxRestoreSetting.RestoreToHostName,
                RestoreToHostLabel = sandboxRestoreSetting.RestoreToHostLabel,
                RestoreToUnconfiguredHostAddress = sandboxRestoreSetting.RestoreToUnconfiguredHostAddress,
                RestoreToUnconfiguredHostAuthToken = sandboxRestoreSetting.RestoreToUnconfiguredHostAuthToken,
                RestoreToUnconfiguredHostLabel = sandboxRestoreSetting.RestoreToUnconfiguredHostLabel,
                RestoreToUnconfiguredHostName = sandboxRestoreSetting.RestoreToUnconfiguredHostName,
                RestoreToUnconfiguredPorts = sandboxRestoreSetting.RestoreToUnconfiguredHostPorts == null ? new List<int>() : sandboxRestoreSetting.RestoreToUnconfiguredHostPorts.ToList(),
                RestoreToUnconfiguredSsoAddress = sandboxRestoreSetting.RestoreToUnconfiguredHostSsoAddress,
                RestoreToLocation = sandboxRestoreSetting.RestoreToLocation,
                RestoreToDatastore = sandboxRestoreSetting.RestoreToDatastore,
                SandboxRestoreType = Enum.GetName(typeof(SandboxRestoreType), sandboxRestoreSetting.SandboxRestoreType),
                HostType = (int)sandboxRestoreSetting.BackupSchedule.ScheduleHostType
            };

            // With no stored credentials, the credential ID, username, password and domain of the
            // brief keep their defaults.
            if (sandboxRestoreSetting.RestoreToUnconfiguredHostCredentials != null)
            {
                sandboxRestoreSettingBrief.RestoreToUnconfiguredCredentialsId = sandboxRestoreSetting.RestoreToUnconfiguredHostCredentials.ID;
                // The CredentialType tag, not the runtime class, picks the branch. Only the
                // network branch copies a domain.
                if (sandboxRestoreSetting.RestoreToUnconfiguredHostCredentials.CredentialType == CredentialTypes.NetworkCredential)
                {
                    var networkCredential = (NetworkCredential)sandboxRestoreSetting.RestoreToUnconfiguredHostCredentials;
                    sandboxRestoreSettingBrief.RestoreToUnconfiguredDomain = networkCredential.Domain;
                    // Username and Password are read through the UserAccountCredential view of the
                    // same network credential object.
                    sandboxRestoreSettingBrief.RestoreToUnconfiguredUsername = ((UserAccountCredential)networkCredential).Username;
                    sandboxRestoreSettingBrief.RestoreToUnconfiguredPassword = ((UserAccountCredential)networkCredential).Password;
                }
                else
                {
                    // Every type other than NetworkCredential is treated as a plain user account.
                    // An object that is not a UserAccountCredential throws InvalidCastException
                    // here.
                    var userAccountCredential = (UserAccountCredential)sandboxRestoreSetting.RestoreToUnconfiguredHostCredentials;
                    sandboxRestoreSettingBrief.RestoreToUnconfiguredUsername = userAccountCredential.Username;
                    sandboxRestoreSettingBrief.RestoreToUnconfiguredPassword = userAccountCredential.Password;
                }
            }

            // Days are written as invariant-culture integers, so DayOfWeek.Saturday becomes "6".
            // This is the same form the brief-to-setting overload reads back.
            foreach (var day in sandboxRestoreSetting.BackupSchedule.PrimaryDays)
            {
                sandboxRestoreSettingBrief.PrimaryDays.Add(((int)day).ToString(CultureInfo.InvariantCulture));
            }

            // Secondary days use the same numeric string form as the primary days.
            foreach (var day in sandboxRestoreSetting.BackupSchedule.SecondaryDays)
            {
                sandboxRestoreSettingBrief.SecondaryDays.Add(((int)day).ToString(CultureInfo.InvariantCulture));
            }

            // Virtual machines are added only when a subscription dictionary is supplied.
            // Otherwise the brief's VirtualMachines list is left as the DTO created it.
            if (subscriptions != null)
            {
                // Keys are matched by ID rather than by dictionary lookup, so a different setting
                // instance with the same ID still finds its list. If several keys share that ID,
                // the first one wins.
                var subscription = subscriptions.Keys.FirstOrDefault(x => x.ID == sandboxRestoreSetting.ID);
                if (subscription != null)
                {
                    // Machines are added in name order. Each one is mapped with its own HostLabel,
                    // and the whole dictionary is passed along to the summary mapper.
                    foreach (var virtualMachine in subscriptions[subscription].OrderBy(x => x.VirtualMachineName))
                    {
                        sandboxRestoreSettingBrief.VirtualMachines.Add(VirtualMachineSummaryMapper.MapVirtualMachine(virtualMachine, virtualMachine.HostLabel, null, subscriptions));
                    }
                }
            }
            return sandboxRestoreSettingBrief;
        }

        /// <summary>
        /// Maps each brief with the single-brief overload, so the same parse rules and exceptions
        /// apply to every element.
        /// </summary>
        public static IEnumerable<Config.SandboxRestoreSetting> Map(IEnumerable<SandboxRestoreSettingBrief> sandboxRestoreSettingBriefs)
        {
            // ToList runs the mapping at once, so a bad enum name or time in any brief throws here
            // rather than later during enumeration, and no partial result is returned.
            return sandboxRestoreSettingBriefs.Select(Map).ToList();
        }

    }
}
