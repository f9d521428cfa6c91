/*
 * Holds two lists together, backup settings briefs and reset flag briefs, with no behavior of its
 * own.
 */
using System.Collections.Generic;
using Lannoto.Contracts.Dto;

namespace Lannoto.Services.Agent.Worker
{
    public class MergedUpsertVirtualMachineBackupSettings
    {
        public List<BackupSettingsBrief> backupSettingsBriefs { get; set; }
        public List<ResetFlagBrief> resetFlagBriefs { get; set; }
    }
}
