/*
 * Captures the parameters of one backup run: the CDP backup type, this version time and the
 * previous one, flags for deduplication, direct mapping writes and past CDP use, and a history
 * provider. The constructor checks every rule before it assigns any field, and all fields are
 * readonly afterwards. RenderTo turns the values into trace properties and formats both timestamps
 * through FormatDate.
 */
using Lannoto.Common.Tracing.Formatters;
using System;
using System.Collections.Generic;

namespace Lannoto.Store.Contracts
{
    public class BackupOperationDescriptor : IRenderableAsProperties
    {
        private static readonly DateTime DateTimeMinValueUtc = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);

        public readonly CdpBackupType CdpBackupType;
        public readonly DateTime BackupVersionTime;
        public readonly DateTime? PreviousBackupVersionTime;
        public readonly bool DeduplicationEnabled;
        public readonly bool WriteDirectToMapping;
        public readonly bool CdpEnabledOnBackupLocationInPast;
        public readonly IBackupHistoryProvider BackupHistoryProvider;

        /// <summary>
        /// A null previous version time marks the first backup. For that case the constructor
        /// requires a Milestone that writes directly to the mapping.
        /// </summary>
        public bool IsFirstBackup => PreviousBackupVersionTime == null;

        public BackupOperationDescriptor(
            CdpBackupType cdpBackupType,
            DateTime backupVersionTime,
            bool deduplicationEnabled,
            bool writeDirectToMapping,
            bool cdpEnabledOnBackupLocationInPast,
            IBackupHistoryProvider backupHistoryProvider,
            DateTime? previousBackupVersionTime = null)
        {
            if (backupVersionTime.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException("Expected UTC", nameof(backupVersionTime));
            }

            if (previousBackupVersionTime != null && previousBackupVersionTime.Value.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException("Expected UTC", nameof(previousBackupVersionTime));
            }

            // When the previous time is null, the lifted comparison is false, so this check only
            // applies to later backups. For example, previous and current both at 10:00 UTC
            // throws.
            if (previousBackupVersionTime >= backupVersionTime)
            {
                throw new ArgumentException("Previous version timestamp must be smaller than backup version time", nameof(backupVersionTime));
            }

            if (cdpBackupType == CdpBackupType.Unknown)
            {
                throw new ArgumentException($"Invalid CDP backup type {cdpBackupType}", nameof(cdpBackupType));
            }

            if (previousBackupVersionTime == null && cdpBackupType != CdpBackupType.Milestone)
            {
                throw new ArgumentException("First backup must be a milestone", nameof(cdpBackupType));
            }

            if (previousBackupVersionTime == null && !writeDirectToMapping)
            {
                throw new ArgumentException("First backup must write directly to the mapping file", nameof(cdpBackupType));
            }

            if (cdpBackupType == CdpBackupType.Interim && writeDirectToMapping)
            {
                throw new ArgumentException("Cannot write directly to mapping for an interim backup", nameof(writeDirectToMapping));
            }

            if (cdpBackupType == CdpBackupType.Interim && !cdpEnabledOnBackupLocationInPast)
            {
                throw new ArgumentException("Cannot perform interim backup when CDP is disabled, and never enabled in past", nameof(cdpEnabledOnBackupLocationInPast));
            }

            CdpBackupType = cdpBackupType;
            BackupVersionTime = backupVersionTime;
            DeduplicationEnabled = deduplicationEnabled;
            PreviousBackupVersionTime = previousBackupVersionTime;
            WriteDirectToMapping = writeDirectToMapping;
            CdpEnabledOnBackupLocationInPast = cdpEnabledOnBackupLocationInPast;
            // The provider null check runs after the other fields are assigned, but the throw
            // still aborts construction.
            BackupHistoryProvider = backupHistoryProvider ?? throw new ArgumentNullException(nameof(backupHistoryProvider));
        }

        private static string FormatDate(DateTime? optionalDate)
        {
            if (optionalDate == null)
            {
                return "N/A";
            }

            // The K specifier writes Z for UTC values, and the raw tick count is appended.
            // DateTime equality ignores Kind, so any value with zero ticks gets the suffix.
            // DateTime.MinValue gives "0001-01-01T00:00:00Z - 0 - MinValue".
            return optionalDate.Value.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK")
                + " - "
                + optionalDate.Value.Ticks
                + (optionalDate.Value == DateTimeMinValueUtc ? " - MinValue" : "");
        }

        public void RenderTo(IDictionary<string, object> props)
        {
            // Uses Add, so if props is a Dictionary that already holds one of these keys, such as
            // Type, the call throws.
            props.Add("Type", GetType().Name);
            props.Add(nameof(CdpBackupType), CdpBackupType);
            props.Add(nameof(BackupVersionTime), FormatDate(BackupVersionTime));
            props.Add(nameof(PreviousBackupVersionTime), FormatDate(PreviousBackupVersionTime));
            props.Add(nameof(DeduplicationEnabled), DeduplicationEnabled);
            props.Add(nameof(IsFirstBackup), IsFirstBackup);
            props.Add(nameof(WriteDirectToMapping), WriteDirectToMapping);
            props.Add(nameof(CdpEnabledOnBackupLocationInPast), CdpEnabledOnBackupLocationInPast);
        }
    }
}
