using System;
using DedupArchive = Lannoto.Contracts.Data.DataTransfer.Dedup.Operations.Archive;
using DedupArchiveType = Lannoto.Contracts.Data.DataTransfer.Dedup.Operations.ArchiveType;
using DedupRetentionSettings = Lannoto.Contracts.Data.DataTransfer.Dedup.Operations.RetentionSettings;
using VmbRetentionSettings = Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup.Operations.RetentionSettings;

namespace Lannoto.Providers.Deduplication.Utils
{
    /// <summary>
    /// The job's preloaded configuration carries the retention of Lannoto.Vmb.SharedContracts, while
    /// the retention providers take that of Lannoto.Contracts; the two have the same fields.
    /// </summary>
    public static class RetentionSettingsMapping
    {
        /// <summary>
        /// The same durations and archive counts under the Lannoto.Contracts type; null stays null.
        /// </summary>
        public static DedupRetentionSettings ToDedup(this VmbRetentionSettings settings)
        {
            if (settings == null)
            {
                return null;
            }

            return new DedupRetentionSettings
            {
                CdpDurationToKeep = settings.CdpDurationToKeep,
                BackupDaysToKeep = settings.BackupDaysToKeep,
                Archive = new DedupArchive
                {
                    ArchiveType = (DedupArchiveType)Enum.Parse(typeof(DedupArchiveType), settings.Archive.ArchiveType.ToString()),
                    Weekly = settings.Archive.Weekly,
                    Monthly = settings.Archive.Monthly,
                    Yearly = settings.Archive.Yearly
                }
            };
        }
    }
}
