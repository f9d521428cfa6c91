/*
 * Tests BackupSettingTemplateMapper, which the MSP configuration download uses to apply a portal
 * template to a machine. Map with a machine, template and reset flags returns the new backup
 * settings and reports a reset reason through its out parameter. An encryption or deduplication
 * difference takes priority over the flags. Without one, the first flag that requires a reset
 * decides. A second Map overload converts a portal schedule into a local BackupSchedule, and
 * SchedulesEqual compares two such schedules.
 */
using System;
using System.Collections.Generic;
using Lannoto.Providers.MspClient.Configuration.Mappers;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using WelleRix.Contracts.Dto.AgentApi.Config;
using Xunit;

namespace MspClient.Tests
{
    /// <summary>
    /// The rules the MSP configuration download rests on when it applies a portal template to a
    /// machine: which setting changes force a reset, and how a portal schedule becomes a local one.
    /// </summary>
    public class TemplateMappingTests
    {
        /// <summary>
        /// A machine whose only settings of interest are encryption and deduplication.
        /// </summary>
        private static VirtualMachineBase Machine(bool encryption, bool dedup)
        {
            var vm = new VirtualMachineBase { ID = "vm1" };
            vm.BackupSettings.UseEncryption = encryption;
            vm.BackupSettings.DedupEnabled = dedup;
            return vm;
        }

        /// <summary>
        /// Version "v2" is expected back as the settings' template version.
        /// </summary>
        private static ConfigTemplateBrief Template(bool encryption, bool dedup) =>
            new ConfigTemplateBrief { Version = "v2", Setting = new ConfigTemplateSettingBrief { UseEncryption = encryption, UseDeduplication = dedup } };

        private static List<ResetFlag> Flags(params ResetFlag[] flags) => new List<ResetFlag>(flags);

        [Fact]
        public void TemplateWithTheMachinesSettingsNeedsNoResetAndIsMarkedApplied()
        {
            // A single default ResetFlag; the test name says it requires no reset, so
            // NoResetRequired is reported.
            var settings = BackupSettingTemplateMapper.Map(Machine(true, true), Template(true, true), Flags(new ResetFlag()), out var reason);

            // The provider applies the template only when the mapper reports NoResetRequired.
            Assert.Equal(ResetBackupReason.NoResetRequired, reason);
            Assert.Equal(TemplateAppliedStatus.Success, settings.CmcConfigurationTemplateStatus);
            Assert.Equal("v2", settings.CmcConfigurationTemplateVersionGuid);
        }

        [Fact]
        public void EncryptionOrDeduplicationChangeForcesAResetWithDeduplicationReportedLast()
        {
            // Only encryption differs, so the reason is VirtualMachineEncryptionUpdate.
            BackupSettingTemplateMapper.Map(Machine(false, true), Template(true, true), Flags(new ResetFlag()), out var encryptionOnly);
            // Both differ, and the reason reported is DedupUpdate, the deduplication one.
            BackupSettingTemplateMapper.Map(Machine(false, false), Template(true, true), Flags(new ResetFlag()), out var both);

            Assert.Equal(ResetBackupReason.VirtualMachineEncryptionUpdate, encryptionOnly);
            Assert.Equal(ResetBackupReason.DedupUpdate, both);
        }

        [Fact]
        public void WithoutSettingChangesTheFirstPendingResetFlagDecides()
        {
            // The first flag does not require a reset. The second is the first one that does, so
            // it wins over the third.
            var flags = Flags(
                new ResetFlag { ResetRequired = false, ResetRequiredReason = ResetBackupReason.CdpWasDisabled },
                new ResetFlag { ResetRequired = true, ResetRequiredReason = ResetBackupReason.CdpChainSizeExceedsManageableLimit },
                new ResetFlag { ResetRequired = true, ResetRequiredReason = ResetBackupReason.ReadErrorForCdp });

            BackupSettingTemplateMapper.Map(Machine(true, true), Template(true, true), flags, out var reason);
            BackupSettingTemplateMapper.Map(Machine(false, true), Template(true, true), Flags(), out var noFlags);

            Assert.Equal(ResetBackupReason.CdpChainSizeExceedsManageableLimit, reason);
            // With no flags at all nothing is compared, even when the settings differ.
            Assert.Equal(ResetBackupReason.None, noFlags);
        }

        [Fact]
        public void PortalScheduleBecomesALocalBackupScheduleWithOffsiteDays()
        {
            // The day, weekday, time and offsite fields are the ones checked below.
            var schedule = BackupSettingTemplateMapper.Map(new ConfigTemplateScheduleBrief
            {
                Id = "s1",
                ScheduleType = (int)ScheduleType.Weekly,
                DayIdentifier = 3,
                Monday = true,
                StartHour = 22,
                StartMinute = 30,
                FollowedByOffsite = true
            });

            Assert.Equal(ScheduleType.Weekly, schedule.ScheduleType);
            // DayIdentifier is carried over as DayOfMonth unchanged (3 gives 3).
            Assert.Equal(3, schedule.DayOfMonth);
            Assert.Equal(new List<DayOfWeek> { DayOfWeek.Monday }, schedule.PrimaryDays);
            // With FollowedByOffsite set, the secondary days equal the primary ones.
            Assert.Equal(schedule.PrimaryDays, schedule.SecondaryDays);
            // StartHour 22 and StartMinute 30 make a start time of 22:30:00.
            Assert.Equal(new TimeSpan(22, 30, 0), schedule.StartTime);
            // Cmc marks the schedule as one that came from the portal template.
            Assert.True(schedule.Cmc);
        }

        [Fact]
        public void SchedulesDifferingOnlyInSecondsOrEnabledAreEqual()
        {
            // Both schedules are mapped from the same brief, so they start equal.
            var brief = new ConfigTemplateScheduleBrief { Id = "s1", ScheduleType = (int)ScheduleType.Daily, Monday = true, StartHour = 1 };
            var local = BackupSettingTemplateMapper.Map(brief);
            var portal = BackupSettingTemplateMapper.Map(brief);
            local.Enabled = false;
            // 01:00:20 against 01:00:00, together with a different Enabled flag, still counts as
            // equal.
            local.StartTime = local.StartTime.Add(TimeSpan.FromSeconds(20));

            Assert.True(BackupSettingTemplateMapper.SchedulesEqual(local, portal));

            // 01:00:20 against 02:00:00 differs by more than seconds, so the schedules are
            // unequal.
            portal.StartTime = new TimeSpan(2, 0, 0);
            Assert.False(BackupSettingTemplateMapper.SchedulesEqual(local, portal));
        }
    }
}
