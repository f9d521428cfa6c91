/*
 * Converts sandbox-restore settings between the UI brief and the domain `SandboxRestoreSetting`
 * with its embedded `BackupSchedule`, in both directions. Going in, enum names, a start-time
 * string and day-number strings are parsed back into typed values, and the credential object is
 * chosen from the host type. Going out, those values are written back as strings in matching
 * formats, schedule label and preview text are added, and the setting's subscribed virtual
 * machines are attached. The list overload runs the single inbound mapping over each brief.
 */
using System;

namespace Lannoto.UI.Service.Mappers
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    using Lannoto.Contracts.Data.Config;
    using Lannoto.Contracts.Data.Jobs;
    using Lannoto.Contracts.Data.SandboxRestore;
    using Lannoto.Contracts.Interfaces.Logging;
    using Lannoto.UI.Service.Helpers;
    using Lannoto.UI.Service.Interface.Dto;

    public static class SandboxRestoreSettingMapper
    {
        /// <summary>
        /// Builds a domain setting from a brief. The unconfigured-host fields are copied as they
        /// are, and a credential object is always created, even when its id, username and password
        /// are empty.
        /// </summary>
        public static SandboxRestoreSetting Map(SandboxRestoreSettingBrief sandboxRestoreSettingBrief)
        {
            return new SandboxRestoreSetting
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
                       RestoreToUnconfiguredHostCredentials = sandboxRestoreSettingBrief.HostType == (int)HostType.Esx ? new UserAccountCredential(sandboxRestoreSettingBrief.RestoreToUnconfiguredCredentialsId, sandboxRestoreSettingBrief.RestoreToUnconfiguredUsername, sandboxRestoreSettingBrief.RestoreToUnconfiguredPassword) : new NetworkCredential(sandboxRestoreSettingBrief.RestoreToUnconfiguredCredentialsId, sandboxRestoreSettingBrief.RestoreToUnconfiguredUsername, sandboxRestoreSettingBrief.RestoreToUnconfiguredPassword, sandboxRestoreSettingBrief.RestoreToUnconfiguredDomain),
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
                                            PrimaryDays = sandboxRestoreSettingBrief.PrimaryDays.Select(day => (DayOfWeek)Convert.ToInt16(day)).ToList(),
                                            SecondaryDays = sandboxRestoreSettingBrief.SecondaryDays.Select(day => (DayOfWeek)Convert.ToInt16(day)).ToList(),
                                            ScheduleHostType = (HostType)sandboxRestoreSettingBrief.HostType,
                                            SubscriberCount = sandboxRestoreSettingBrief.SubscriberCount,
                                            PrimaryJobType = new JobType { OperationType = JobOperationType.SandboxRestore, SubOperationType = JobSubOperationType.Full }
                                        }
                   };
        }

        /// <summary>
        /// Builds a brief for display. Schedule fields are flattened to strings, and label and
        /// preview text come from the shared helpers. When the subscription map is supplied, the
        /// brief also lists the virtual machines subscribed to this setting, ordered by name.
        /// </summary>
        public static SandboxRestoreSettingBrief Map(SandboxRestoreSetting sandboxRestoreSetting, Dictionary<SandboxRestoreSetting, List<VirtualMachine>> subscriptions, ILogProvider logProvider)
        {
            var sandboxRestoreSettingBrief = new SandboxRestoreSettingBrief
                                             {
                                                 Id = sandboxRestoreSetting.ID,
                                                 BackupScheduleId = sandboxRestoreSetting.BackupSchedule.ID,
                                                 Label = Utilities.FormatScheduleLabel(sandboxRestoreSetting.BackupSchedule, out var primaryScheduleLabel, out var secondaryScheduleLabel),
                                                 PrimaryLabel = primaryScheduleLabel,
                                                 SecondaryLabel = secondaryScheduleLabel,
                                                 Selected = false,
                                                 DayOfMonth = sandboxRestoreSetting.BackupSchedule.DayOfMonth,
                                                 Enabled = sandboxRestoreSetting.BackupSchedule.Enabled,
                                                 ScheduleType = Enum.GetName(typeof(ScheduleType), sandboxRestoreSetting.BackupSchedule.ScheduleType),
                                                 SecondaryMonthly = sandboxRestoreSetting.BackupSchedule.SecondaryMonthly,
                                                 StartTime = sandboxRestoreSetting.BackupSchedule.StartTime.ToString(),
                                                 Preview = Utilities.FormatSchedulePreview(new List<BackupSchedule> { sandboxRestoreSetting.BackupSchedule }, logProvider),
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

            // When there is no credential object, the credential id, domain, username and password
            // on the brief stay at their defaults.
            if (sandboxRestoreSetting.RestoreToUnconfiguredHostCredentials != null)
            {
                sandboxRestoreSettingBrief.RestoreToUnconfiguredCredentialsId = sandboxRestoreSetting.RestoreToUnconfiguredHostCredentials.ID;
                // Only the `Network` credential type is read as a `NetworkCredential` with a
                // domain. Every other type is cast to `UserAccountCredential`, and the domain is
                // left unset.
                if (sandboxRestoreSetting.RestoreToUnconfiguredHostCredentials.CredentialType == CredentialTypes.Network)
                {
                    var networkCredentials = (NetworkCredential)sandboxRestoreSetting.RestoreToUnconfiguredHostCredentials;
                    sandboxRestoreSettingBrief.RestoreToUnconfiguredDomain = networkCredentials.Domain;
                    sandboxRestoreSettingBrief.RestoreToUnconfiguredUsername = networkCredentials.Username;
                    sandboxRestoreSettingBrief.RestoreToUnconfiguredPassword = networkCredentials.Password;
                }
                else
                {
                    var userCredentials = (UserAccountCredential)sandboxRestoreSetting.RestoreToUnconfiguredHostCredentials;
                    sandboxRestoreSettingBrief.RestoreToUnconfiguredUsername = userCredentials.Username;
                    sandboxRestoreSettingBrief.RestoreToUnconfiguredPassword = userCredentials.Password;
                }
            }

            // Days are stored as their integer values in invariant culture (Monday gives "1"), so
            // the inbound mapping can read them back with `Convert.ToInt16`.
            foreach (var primaryDay in sandboxRestoreSetting.BackupSchedule.PrimaryDays)
            {
                sandboxRestoreSettingBrief.PrimaryDays.Add(((int)primaryDay).ToString(CultureInfo.InvariantCulture));
            }

            foreach (var secondaryDay in sandboxRestoreSetting.BackupSchedule.SecondaryDays)
            {
                sandboxRestoreSettingBrief.SecondaryDays.Add(((int)secondaryDay).ToString(CultureInfo.InvariantCulture));
            }

            if (subscriptions != null)
            {
                // Keys are matched by `ID`, not by reference, so a separately loaded setting
                // instance still finds its subscriptions. The first key with that ID is then used
                // to index the dictionary.
                var sandboxRestoreSettingSubscriptions = subscriptions.Keys.FirstOrDefault(x => x.ID == sandboxRestoreSetting.ID);
                if (sandboxRestoreSettingSubscriptions != null)
                {
                    var sandboxRestoreSettingVirtualMachines = subscriptions[sandboxRestoreSettingSubscriptions];
                    foreach (var virtualMachine in sandboxRestoreSettingVirtualMachines.OrderBy(x => x.VirtualMachineName))
                    {
                        // Each machine is mapped with its own host label and a null third
                        // argument. The whole subscription map is passed on to
                        // `MapVirtualMachine`.
                        sandboxRestoreSettingBrief.VirtualMachines.Add(VirtualMachineSummaryMapper.MapVirtualMachine(virtualMachine, virtualMachine.HostLabel, null, subscriptions));
                    }
                }
            }

            return sandboxRestoreSettingBrief;
        }

        /// <summary>
        /// `Select(Map)` binds to the single-parameter inbound overload. `ToList` runs every
        /// conversion at once, so a parse failure in any brief surfaces here rather than later
        /// during enumeration.
        /// </summary>
        public static IEnumerable<SandboxRestoreSetting> Map(IEnumerable<SandboxRestoreSettingBrief> sandboxRestoreSettingBriefs)
        {
            return sandboxRestoreSettingBriefs.Select(Map).ToList();
        }
    }
}
