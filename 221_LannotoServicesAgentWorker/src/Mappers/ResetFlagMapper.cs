/*
 * Builds ResetFlagBrief values that mark a backup location as primary when its BackupLocationId is
 * in the given set, and that carry a display text produced by FormatResetRequiredReason.
 */
using System.Collections.Generic;
using Lannoto.Contracts.Dto;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Services.Agent.Worker.Helpers;

namespace Lannoto.Services.Agent.Worker.Mappers
{
    public static class ResetFlagMapper
    {
        /// <summary>
        /// Formats the flag's stored reason unchanged. Unlike the other overload, it leaves
        /// ResetRequiredReason on the brief unset and never looks at backup settings.
        /// </summary>
        public static ResetFlagBrief Map(ResetFlag resetFlag, HashSet<string> primaryLocationIds)
        {
            var resetFlagBrief = new ResetFlagBrief();

            resetFlagBrief.IsPrimaryLocation = primaryLocationIds.Contains(resetFlag.BackupLocationId);
            resetFlagBrief.ResetReason = resetFlag.ResetRequiredReason.FormatResetRequiredReason(resetFlagBrief.IsPrimaryLocation);

            return resetFlagBrief;
        }

        public static ResetFlagBrief Map(ResetFlag resetFlag, BackupSettingsBrief backupSettingBrief, HashSet<string> primaryLocationIds)
        {
            var isPrimaryLocation = primaryLocationIds.Contains(resetFlag.BackupLocationId);

            var resetFlagBrief = new ResetFlagBrief
            {
                IsPrimaryLocation = isPrimaryLocation,
                ResetRequiredReason = resetFlag.ResetRequiredReason
            };

            // A reason already recorded on the flag takes precedence; the settings comparison
            // below runs only when the reason is None.
            if (resetFlag.ResetRequiredReason != Store.Contracts.ResetBackupReason.None)
            {
                resetFlagBrief.ResetReason = resetFlag.ResetRequiredReason.FormatResetRequiredReason(isPrimaryLocation);
                return resetFlagBrief;
            }

            // These checks write to the flag passed in, so the caller's ResetFlag changes too. If
            // both deduplication and encryption changed, the second check overwrites the first and
            // EncryptionSettingChange is reported. If neither changed, the reason stays None. For
            // example, InitialDedupEnabled true and DedupEnabled false, with encryption unchanged,
            // gives DeduplicationChanged.
            if (backupSettingBrief.InitialDedupEnabled != backupSettingBrief.DedupEnabled)
            {
                resetFlag.ResetRequiredReason = Store.Contracts.ResetBackupReason.DeduplicationChanged;
            }

            if (backupSettingBrief.InitialUseEncryption != backupSettingBrief.UseEncryption)
            {
                resetFlag.ResetRequiredReason = Store.Contracts.ResetBackupReason.EncryptionSettingChange;
            }

            resetFlagBrief.ResetReason = resetFlag.ResetRequiredReason.FormatResetRequiredReason(isPrimaryLocation);
            resetFlagBrief.ResetRequiredReason = resetFlag.ResetRequiredReason;

            return resetFlagBrief;
        }
    }
}
