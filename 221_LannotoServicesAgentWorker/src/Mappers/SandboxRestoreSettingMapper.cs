/*
 * Converts sandbox restore settings between the console's string-based brief DTO and the internal
 * setting, whose schedule, type and credentials are typed objects. The brief-to-setting direction
 * parses enum names, a time string and numeric day strings, and chooses both the credential kind
 * and the job operation. The setting-to-brief direction turns those values back into strings and
 * numbers that the first direction accepts, adds schedule labels and a preview, and lists
 * subscribed virtual machines in name order. The list overload applies the brief-to-setting
 * mapping to each item.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.SandboxRestore;
using Lannoto.Contracts.Dto;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using System;
using System.Collections.Generic;
using System.Linq;
using BackupSchedule = Lannoto.Vmb.SharedContracts.Data.Config.BackupSchedule;
using CredentialTypes = Lannoto.Vmb.SharedContracts.Data.Config.CredentialTypes;
using HashType = Lannoto.Vmb.SharedContracts.Data.Config.HashType;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;
using NetworkCredential = Lannoto.Vmb.SharedContracts.Data.Config.NetworkCredential;
using ScheduleType = Lannoto.Vmb.SharedContracts.Data.Config.ScheduleType;
using UserAccountCredential = Lannoto.Vmb.SharedContracts.Data.Config.UserAccountCredential;

namespace Lannoto.Services.Agent.Worker.Mappers
{
    public static class SandboxRestoreSettingMapper
    {
        /// <summary>
        /// Builds an internal setting and its backup schedule from the console brief.
        /// Unconfigured-host credentials are a user account when HostType is VirtualizationServer;
        /// otherwise they are network credentials with the brief's domain.
        /// </summary>
        public static SandboxRestoreSetting Map(SandboxRestoreSettingBrief sandboxRestoreSettingBrief)
        {
            // Enum.Parse accepts a member name or a numeric string and throws on null or on any
            // unknown name, so a bad type fails the whole mapping before any object is built.
            var sandboxRestoreType = (SandboxRestoreType)Enum.Parse(typeof(SandboxRestoreType), sandboxRestoreSettingBrief.SandboxRestoreType);

            // Settings that do not depend on the host type are copied straight across; only the
            // credentials and the job type are chosen here.
            return new SandboxRestoreSetting()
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
                RestoreToUnconfiguredHostCredentials = sandboxRestoreSettingBrief.HostType == (int)HostType.VirtualizationServer
                    ? new UserAccountCredential(sandboxRestoreSettingBrief.RestoreToUnconfiguredCredentialsId, sandboxRestoreSettingBrief.RestoreToUnconfiguredUsername, sandboxRestoreSettingBrief.RestoreToUnconfiguredPassword, HashType.NoHash, 0, true)
                    : new NetworkCredential(sandboxRestoreSettingBrief.RestoreToUnconfiguredCredentialsId, sandboxRestoreSettingBrief.RestoreToUnconfiguredUsername, sandboxRestoreSettingBrief.RestoreToUnconfiguredPassword, sandboxRestoreSettingBrief.RestoreToUnconfiguredDomain),
                RestoreToUnconfiguredHostPorts = sandboxRestoreSettingBrief.RestoreToUnconfiguredPorts,
                RestoreToUnconfiguredHostSsoAddress = sandboxRestoreSettingBrief.RestoreToUnconfiguredSsoAddress,
                RestoreToLocation = sandboxRestoreSettingBrief.RestoreToLocation,
                RestoreToDatastore = sandboxRestoreSettingBrief.RestoreToDatastore,
                SandboxRestoreType = (SandboxRestoreType)Enum.Parse(typeof(SandboxRestoreType), sandboxRestoreSettingBrief.SandboxRestoreType),
                BackupSchedule = new BackupSchedule()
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
                    PrimaryJobType = new JobType()
                    {
                        OperationType = sandboxRestoreType == SandboxRestoreType.VirtualDisk ? JobOperationType.VirtualDiskSandboxRestore : JobOperationType.VirtualMachineSandboxRestore,
                        SubOperationType = sandboxRestoreType == SandboxRestoreType.VirtualDisk ? JobSubOperationType.None : JobSubOperationType.BackupSchedule
                    }
                }
            };
        }

        /// <summary>
        /// Builds the console brief for one setting, with the schedule labels, preview and
        /// credential fields filled in. The VM list is filled only when the setting's ID appears
        /// among the keys of subscriptions, which may be null.
        /// </summary>
        public static SandboxRestoreSettingBrief Map(SandboxRestoreSetting sandboxRestoreSetting, Dictionary<SandboxRestoreSetting, List<VirtualMachineBase>> subscriptions)
        {
            SandboxRestoreSettingBrief newSandboxRestoreSetting = new SandboxRestoreSettingBrief
            {
                Id = sandboxRestoreSetting.ID,
                BackupScheduleId = sandboxRestoreSetting.BackupSchedule.ID,
                Label = Helpers.Utilities.FormatScheduleLabel(sandboxRestoreSetting.BackupSchedule, out var primaryLabel, out var secondaryLabel),
                PrimaryLabel = primaryLabel,
                SecondaryLabel = secondaryLabel,
                Selected = false,
                DayOfMonth = sandboxRestoreSetting.BackupSchedule.DayOfMonth,
                Enabled = sandboxRestoreSetting.BackupSchedule.Enabled,
                ScheduleType = Enum.GetName(typeof(ScheduleType), sandboxRestoreSetting.BackupSchedule.ScheduleType),
                SecondaryMonthly = sandboxRestoreSetting.BackupSchedule.SecondaryMonthly,
                StartTime = sandboxRestoreSetting.BackupSchedule.StartTime.ToString(),
                Preview = Helpers.Utilities.FormatSchedulePreview(new List<BackupSchedule> { sandboxRestoreSetting.BackupSchedule }),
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

            // Without credentials, the ID, username, password and domain fields of the brief are
            // not set.
            if (sandboxRestoreSetting.RestoreToUnconfiguredHostCredentials != null)
            {
                newSandboxRestoreSetting.RestoreToUnconfiguredCredentialsId = sandboxRestoreSetting.RestoreToUnconfiguredHostCredentials.ID;

                // Only Network credentials carry a domain. Any other credential type is cast to
                // UserAccountCredential, and the cast throws if the object is some other subtype.
                if (sandboxRestoreSetting.RestoreToUnconfiguredHostCredentials.CredentialType == CredentialTypes.Network)
                {
                    NetworkCredential typedCredential = (NetworkCredential)sandboxRestoreSetting.RestoreToUnconfiguredHostCredentials;
                    newSandboxRestoreSetting.RestoreToUnconfiguredDomain = typedCredential.Domain;
                    newSandboxRestoreSetting.RestoreToUnconfiguredUsername = typedCredential.Username;
                    newSandboxRestoreSetting.RestoreToUnconfiguredPassword = typedCredential.Password;
                }
                else
                {
                    UserAccountCredential typedCredential = (UserAccountCredential)sandboxRestoreSetting.RestoreToUnconfiguredHostCredentials;

                    newSandboxRestoreSetting.RestoreToUnconfiguredUsername = typedCredential.Username;
                    newSandboxRestoreSetting.RestoreToUnconfiguredPassword = typedCredential.Password;
                }
            }

            foreach (DayOfWeek day in sandboxRestoreSetting.BackupSchedule.PrimaryDays)
            {
                // Writes the day's numeric value using the invariant culture, so Monday becomes
                // "1", which matches the Convert.ToInt16 parse in the forward mapping.
                newSandboxRestoreSetting.PrimaryDays.Add(((int)day).ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            foreach (DayOfWeek day in sandboxRestoreSetting.BackupSchedule.SecondaryDays)
            {
                newSandboxRestoreSetting.SecondaryDays.Add(((int)day).ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            if (subscriptions != null)
            {
                // The entry is matched by ID instead of by dictionary key lookup, so a key that is
                // a different instance with the same ID is still found. The first match wins.
                SandboxRestoreSetting subscription = subscriptions.Keys.FirstOrDefault(x => x.ID == sandboxRestoreSetting.ID);
                if (subscription != null)
                {
                    // VMs are listed in name order. No per-schedule dictionary is passed, but the
                    // full subscriptions map is forwarded to the VM mapper.
                    foreach (VirtualMachineBase vm in subscriptions[subscription].OrderBy(x => x.VirtualMachineName))
                    {
                        newSandboxRestoreSetting.VirtualMachines.Add(VirtualMachineSummaryMapper.MapVirtualMachine(vm, vm.HostLabel, (Dictionary<BackupSchedule, List<VirtualMachineBase>>)null, subscriptions));
                    }
                }
            }

            return newSandboxRestoreSetting;
        }

        public static IEnumerable<SandboxRestoreSetting> Map(IEnumerable<SandboxRestoreSettingBrief> sandboxRestoreSettingBriefs)
        {
            // The method group resolves to the brief-to-setting overload. ToList runs every
            // conversion immediately, so a parse failure in any brief throws here rather than
            // during later enumeration.
            return sandboxRestoreSettingBriefs.Select(Map).ToList();
        }
    }
}
