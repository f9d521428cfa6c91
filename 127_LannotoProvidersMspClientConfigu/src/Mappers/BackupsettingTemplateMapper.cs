/*
 * Translates configuration templates from the management console into local backup settings and
 * schedules, and compares schedules to detect differences. Map overlays a template's five core
 * backup flags onto a virtual machine's existing settings and reports, through an out parameter,
 * which reset reason applies. The two MapState overloads copy current settings unchanged while
 * stamping a template applied status, keeping the version only for the default status. The
 * schedule Map builds a BackupSchedule from a template schedule. SchedulesEqual compares a local
 * schedule with a template-built one field by field.
 */
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using WelleRix.Contracts.Dto.AgentApi.Config;
using WelleRix.Contracts.Dto.Enums.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using JobOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType;
using TemplateAppliedStatus = Lannoto.Vmb.SharedContracts.Data.Config.TemplateAppliedStatus;

namespace Lannoto.Providers.MspClient.Configuration.Mappers
{
    public static class BackupSettingTemplateMapper
    {
        /// <summary>
        /// Needs non-null virtualMachine, its BackupSettings, cmcTemplate and its Setting; a null
        /// resetFlags makes Any throw ArgumentNullException.
        /// </summary>
        public static VirtualMachineBackupSettingsDei Map(VirtualMachineBase virtualMachine, ConfigTemplateBrief cmcTemplate, List<ResetFlag> resetFlags, out ResetBackupReason resetBackupReason)
        {
            resetBackupReason = ResetBackupReason.None;
            // The encryption and dedup comparisons run only when at least one reset flag is
            // present. With an empty list the reason stays None even if the template changes those
            // settings.
            if (resetFlags.Any())
            {
                if (virtualMachine.BackupSettings.UseEncryption != cmcTemplate.Setting.UseEncryption)
                {
                    resetBackupReason = ResetBackupReason.VirtualMachineEncryptionUpdate;
                }

                // Checked after encryption, so it overwrites that result: if both encryption and
                // dedup differ, the reported reason is DedupUpdate.
                if (virtualMachine.BackupSettings.DedupEnabled != cmcTemplate.Setting.UseDeduplication)
                {
                    resetBackupReason = ResetBackupReason.DedupUpdate;
                }

                if (resetBackupReason == ResetBackupReason.None)
                {
                    // Flag reasons are used only when neither setting comparison found a change.
                    // Flags with ResetRequired false or a None reason are ignored, and of the rest
                    // the first in list order wins.
                    var reasons = resetFlags.Where(x => x.ResetRequired && x.ResetRequiredReason != ResetBackupReason.None).ToList();
                    if (reasons.Any())
                    {
                        resetBackupReason = reasons.First().ResetRequiredReason;
                    }
                }
            }

            // Only the five template-controlled values come from cmcTemplate, and every other
            // setting is carried over from the machine. The result is always marked Success with
            // the template's version and the current UTC time.
            return new VirtualMachineBackupSettingsDei
            {
                BackupIsos = cmcTemplate.Setting.BackupIso,
                CbtEnabled = cmcTemplate.Setting.CbtEnabled,
                DedupEnabled = cmcTemplate.Setting.UseDeduplication,
                SkipVss = cmcTemplate.Setting.SkipVss,
                UseEncryption = cmcTemplate.Setting.UseEncryption,

                AutoEnableCbt = virtualMachine.BackupSettings.AutoEnableCbt,
                BackupVersionFormat = virtualMachine.BackupSettings.BackupVersionFormat,
                ReverseDeltaResetCount = virtualMachine.BackupSettings.ReverseDeltaResetCount,
                TruncateLogs = virtualMachine.BackupSettings.TruncateLogs,
                UseCompression = virtualMachine.BackupSettings.UseCompression,
                VssAgentStatus = (Contracts.Data.Config.VssAgentStatus)virtualMachine.BackupSettings.VssAgentStatus,
                CdpEnabled = virtualMachine.BackupSettings.CdpEnabled,
                CdpFrequency = virtualMachine.BackupSettings.CdpFrequency,
                CdpAppConsistency = virtualMachine.BackupSettings.CdpAppConsistency,
                DataVerificationEnabled = virtualMachine.BackupSettings.DataVerificationEnabled,
                GfsArchivalPolicy = virtualMachine.BackupSettings.GfsArchivalPolicy,

                CmcConfigurationTemplateStatus = TemplateAppliedStatus.Success,
                CmcConfigurationTemplateVersionGuid = cmcTemplate.Version,
                LastAttemptedTemplateAssignmentDate = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Copies the shared-contracts settings into a new database mapping object, casting
        /// VssAgentStatus between the two enum types by underlying value. The version is kept only
        /// when the status equals default(TemplateAppliedStatus), and any other status stores null.
        /// With templateVersion omitted the version is null either way.
        /// </summary>
        public static VirtualMachineBackupSettingsDei MapState(Vmb.SharedContracts.Data.Config.VirtualMachineBackupSettings currentBackupSettings, TemplateAppliedStatus templateAppliedStatus, string templateVersion = null)
        {
            return new Contracts.Data.Config.DatabaseMappings.VirtualMachineBackupSettingsDei
            {
                BackupIsos = currentBackupSettings.BackupIsos,
                CbtEnabled = currentBackupSettings.CbtEnabled,
                DedupEnabled = currentBackupSettings.DedupEnabled,
                SkipVss = currentBackupSettings.SkipVss,
                UseEncryption = currentBackupSettings.UseEncryption,

                AutoEnableCbt = currentBackupSettings.AutoEnableCbt,
                BackupVersionFormat = currentBackupSettings.BackupVersionFormat,
                ReverseDeltaResetCount = currentBackupSettings.ReverseDeltaResetCount,
                TruncateLogs = currentBackupSettings.TruncateLogs,
                UseCompression = currentBackupSettings.UseCompression,
                VssAgentStatus = (Contracts.Data.Config.VssAgentStatus)currentBackupSettings.VssAgentStatus,
                CdpEnabled = currentBackupSettings.CdpEnabled,
                CdpFrequency = currentBackupSettings.CdpFrequency,
                CdpAppConsistency = currentBackupSettings.CdpAppConsistency,
                DataVerificationEnabled = currentBackupSettings.DataVerificationEnabled,
                GfsArchivalPolicy = currentBackupSettings.GfsArchivalPolicy,

                CmcConfigurationTemplateStatus = templateAppliedStatus,
                CmcConfigurationTemplateVersionGuid = templateAppliedStatus != default(TemplateAppliedStatus) ? null : templateVersion,
                LastAttemptedTemplateAssignmentDate = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Performs the same copy from an existing mapping object, but does not set
        /// LastAttemptedTemplateAssignmentDate. The new object therefore holds that property's
        /// default rather than the source's value or the current time. VssAgentStatus needs no cast
        /// here.
        /// </summary>
        public static VirtualMachineBackupSettingsDei MapState(VirtualMachineBackupSettingsDei currentBackupSettings, TemplateAppliedStatus templateAppliedStatus, string templateVersion)
        {
            return new Contracts.Data.Config.DatabaseMappings.VirtualMachineBackupSettingsDei
            {
                BackupIsos = currentBackupSettings.BackupIsos,
                CbtEnabled = currentBackupSettings.CbtEnabled,
                DedupEnabled = currentBackupSettings.DedupEnabled,
                SkipVss = currentBackupSettings.SkipVss,
                UseEncryption = currentBackupSettings.UseEncryption,

                AutoEnableCbt = currentBackupSettings.AutoEnableCbt,
                BackupVersionFormat = currentBackupSettings.BackupVersionFormat,
                ReverseDeltaResetCount = currentBackupSettings.ReverseDeltaResetCount,
                TruncateLogs = currentBackupSettings.TruncateLogs,
                UseCompression = currentBackupSettings.UseCompression,
                VssAgentStatus = currentBackupSettings.VssAgentStatus,
                CdpEnabled = currentBackupSettings.CdpEnabled,
                CdpFrequency = currentBackupSettings.CdpFrequency,
                CdpAppConsistency = currentBackupSettings.CdpAppConsistency,
                DataVerificationEnabled = currentBackupSettings.DataVerificationEnabled,
                GfsArchivalPolicy = currentBackupSettings.GfsArchivalPolicy,

                CmcConfigurationTemplateStatus = templateAppliedStatus,
                CmcConfigurationTemplateVersionGuid = templateAppliedStatus != default(TemplateAppliedStatus) ? null : templateVersion
            };
        }

        public static BackupSchedule Map(ConfigTemplateScheduleBrief cmcSchedule)
        {
            // Days are appended in fixed Monday-to-Sunday order, which matters because
            // SchedulesEqual compares day lists by sequence. An all-false template yields an empty
            // list, not null.
            List<DayOfWeek> days = new List<DayOfWeek>();
            int dayIdentifier = 0;

            // Cast by underlying value, so the template's schedule type numbering has to line up
            // with the local enum.
            Vmb.SharedContracts.Data.Config.ScheduleType scheduleType = (Vmb.SharedContracts.Data.Config.ScheduleType)cmcSchedule.ScheduleType;

            if (cmcSchedule.Monday)
            {
                days.Add(DayOfWeek.Monday);
            }

            if (cmcSchedule.Tuesday)
            {
                days.Add(DayOfWeek.Tuesday);
            }

            if (cmcSchedule.Wednesday)
            {
                days.Add(DayOfWeek.Wednesday);
            }

            if (cmcSchedule.Thursday)
            {
                days.Add(DayOfWeek.Thursday);
            }

            if (cmcSchedule.Friday)
            {
                days.Add(DayOfWeek.Friday);
            }

            if (cmcSchedule.Saturday)
            {
                days.Add(DayOfWeek.Saturday);
            }

            if (cmcSchedule.Sunday)
            {
                days.Add(DayOfWeek.Sunday);
            }

            // Only Weekly and MonthlyDayOfMonth carry the template's DayIdentifier into
            // DayOfMonth; every other schedule type leaves it at 0.
            switch (scheduleType)
            {
                case Vmb.SharedContracts.Data.Config.ScheduleType.Weekly:
                    {
                        dayIdentifier = cmcSchedule.DayIdentifier;
                        break;
                    }

                case Vmb.SharedContracts.Data.Config.ScheduleType.MonthlyDayOfMonth:
                    {
                        dayIdentifier = cmcSchedule.DayIdentifier;
                        break;
                    }
            }

            // When FollowedByOffsite is set, SecondaryDays is the same list instance as
            // PrimaryDays, so changing one changes the other; otherwise it is null. Both job types
            // are always filled, as Backup and OffsiteCopy. StartTime has zero seconds: StartHour
            // 22 and StartMinute 30 give 22:30:00.
            return new BackupSchedule
            {
                ID = cmcSchedule.Id,
                ScheduleType = (Vmb.SharedContracts.Data.Config.ScheduleType)cmcSchedule.ScheduleType,
                DayOfMonth = dayIdentifier,
                PrimaryDays = days,
                SecondaryDays = cmcSchedule.FollowedByOffsite ? days : null,
                SecondaryMonthly = cmcSchedule.FollowedByOffsite,
                Enabled = true,
                StartTime = new TimeSpan(cmcSchedule.StartHour, cmcSchedule.StartMinute, 0),
                PrimaryJobType = new JobType
                {
                    OperationType = JobOperationType.Backup
                },
                SecondaryJobType = new JobType
                {
                    OperationType = JobOperationType.OffsiteCopy
                },
                Cmc = true
            };
        }

        /// <summary>
        /// Returns true only when none of the compared fields differ; every check runs and none
        /// returns early. ID, Enabled and Cmc are not compared. Both schedules need non-null
        /// PrimaryJobType and SecondaryJobType, or the job type checks throw
        /// NullReferenceException.
        /// </summary>
        public static bool SchedulesEqual(BackupSchedule localSchedule, BackupSchedule cmcSchedule)
        {
            // We need to make sure none of these inside items are null or SequenceEqual will throw
            localSchedule.PrimaryDays = localSchedule.PrimaryDays ?? new List<DayOfWeek>();
            // These assignments change the caller's objects, so after the call a schedule that had
            // null day lists holds empty ones. A null list and an empty list therefore compare as
            // equal.
            localSchedule.SecondaryDays = localSchedule.SecondaryDays ?? new List<DayOfWeek>();
            cmcSchedule.PrimaryDays = cmcSchedule.PrimaryDays ?? new List<DayOfWeek>();
            cmcSchedule.SecondaryDays = cmcSchedule.SecondaryDays ?? new List<DayOfWeek>();

            bool hasChanges = false;

            if (localSchedule.ScheduleType != cmcSchedule.ScheduleType)
            {
                hasChanges = true;
            }

            if (localSchedule.DayOfMonth != cmcSchedule.DayOfMonth)
            {
                hasChanges = true;
            }

            // SequenceEqual is order-sensitive: [Monday, Wednesday] against [Wednesday, Monday]
            // counts as a change even though the same days are set.
            if (!localSchedule.PrimaryDays.SequenceEqual(cmcSchedule.PrimaryDays))
            {
                hasChanges = true;
            }

            if (!localSchedule.SecondaryDays.SequenceEqual(cmcSchedule.SecondaryDays))
            {
                hasChanges = true;
            }

            if (localSchedule.SecondaryMonthly != cmcSchedule.SecondaryMonthly)
            {
                hasChanges = true;
            }

            // Only the Hours and Minutes components are compared, so seconds and whole days in
            // StartTime are ignored: 1.02:15:40 and 02:15:00 match.
            if (localSchedule.StartTime.Hours != cmcSchedule.StartTime.Hours)
            {
                hasChanges = true;
            }

            if (localSchedule.StartTime.Minutes != cmcSchedule.StartTime.Minutes)
            {
                hasChanges = true;
            }

            // Job types are compared on OperationType, Remote and SubOperationType. Map sets only
            // OperationType, so Remote and SubOperationType on its job types hold JobType's own
            // defaults. A local schedule with other values there reports a change.
            if (localSchedule.PrimaryJobType.OperationType != cmcSchedule.PrimaryJobType.OperationType)
            {
                hasChanges = true;
            }

            if (localSchedule.PrimaryJobType.Remote != cmcSchedule.PrimaryJobType.Remote)
            {
                hasChanges = true;
            }

            if (localSchedule.PrimaryJobType.SubOperationType != cmcSchedule.PrimaryJobType.SubOperationType)
            {
                hasChanges = true;
            }

            if (localSchedule.SecondaryJobType.OperationType != cmcSchedule.SecondaryJobType.OperationType)
            {
                hasChanges = true;
            }

            if (localSchedule.SecondaryJobType.Remote != cmcSchedule.SecondaryJobType.Remote)
            {
                hasChanges = true;
            }

            if (localSchedule.SecondaryJobType.SubOperationType != cmcSchedule.SecondaryJobType.SubOperationType)
            {
                hasChanges = true;
            }

            // Inverted so the method answers whether the schedules are equal rather than whether
            // they changed.
            return !hasChanges;
        }
    }
}
