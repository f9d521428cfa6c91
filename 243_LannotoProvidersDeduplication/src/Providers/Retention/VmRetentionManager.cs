using System;
using System.Linq;
namespace Lannoto.Providers.Deduplication.Providers.Retention
{
    using System.Globalization;
    using System.Text;
    using System.Threading;
    using Lannoto.Common.Tracing;
    using Lannoto.Contracts.Data.Database.Enums;
    using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
    using Lannoto.Contracts.Interfaces.BackupData;
    using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
    using Lannoto.Store.Contracts;
    using Lannoto.Vmb.SharedContracts.Data.Cdp;
    using Lannoto.Vmb.SharedContracts.Data.Controllers;
    using RetentionVersions = Lannoto.Contracts.Data.DataTransfer.Dedup.Operations.RetentionVersions;

    /// <summary>
    /// Static helpers that apply a retention policy to an entity's backup history, drop the deleted
    /// versions from the history store and then delete their data.
    /// </summary>
    public class VmRetentionManager
    {
        /// <summary>
        /// Passed as the trace source for every Tracer call, because the helpers are static and
        /// have no instance to pass.
        /// </summary>
        public static object _type = typeof(VmRetentionManager);

        /// <summary>
        ///     Delete backup versions based on the retention policy
        /// </summary>
        public static void DeleteBackupVersions(
            EntityIdentifier entity,
            IStoreStaleEntityInlineRetention staleEntityInlineRetention,
            IRetentionPolicy retentionPolicy,
            IBackupHistoryManager backupHistoryManager,
            CancellationToken cancellationToken,
            DateTime? lastSuccessfulBackupMilestoneVersion)
        {
            Tracer.Info($"Retaining {entity}", _type, "DeleteBackupVersions");

            // The policy sees only non-maintained history entries, so the lists it returns never
            // include maintained versions.
            var retentionVersions = GetRetentionVersions(
                retentionPolicy,
                backupHistoryManager,
                lastSuccessfulBackupMilestoneVersion);

            // Get the history file info first to determine if we need to do anything at all
            if (retentionVersions.DeleteVersionList.Any())
            {
                // From here the history store is rewritten before any data is deleted. A failure
                // after UpdateBackupHistoryDb leaves the history already without the deleted
                // versions.
                Tracer.Info($"Performing Retention process as there are versions to delete", _type, "DeleteBackupVersions");

                // Get the latest version, because we do not want to delete it
                var latestVersionTimestamp = GetLastSuccessfulVersion(backupHistoryManager, cancellationToken);

                // The session is set up only when there is something to delete. If a step below
                // throws, the stop call is never reached, so the session is not closed with a
                // failure status here.
                staleEntityInlineRetention.SetupStaleEntityInlineRetentionSession();

                // Update the history database first (which also performs a save)
                UpdateBackupHistoryDb(
                    backupHistoryManager,
                    retentionVersions,
                    cancellationToken);

                // Takes the keep list rather than the delete list. The latest successful timestamp
                // is passed separately so that version is kept even if the policy did not list it.
                staleEntityInlineRetention.PerformInlineRetentionOnEntity(
                    retentionVersions.KeepVersionList,
                    latestVersionTimestamp);

                // Reached only when all the earlier steps have returned without throwing.
                staleEntityInlineRetention.StopStaleEntityInlineRetentionSession(GroundLayerOperationStatus.Success);
            }
            else
            {
                // Nothing is touched when the policy returns an empty delete list, including the
                // history save.
                Tracer.Info($"Retention process is being skipped as there are no versions to delete", _type, "DeleteBackupVersions");
            }
        }

        /// <summary>
        ///     Delete backup versions based on the retention policy, and inline in the context of backup session.
        /// </summary>
        public static void InlineDeleteBackupVersions(
            IStoreBackupSession storeBackupSession,
            IRetentionPolicy retentionPolicy,
            IBackupHistoryManager backupHistoryManager,
            DateTime lastSuccessfulBackupVersion,
            CancellationToken cancellationToken)
        {
            // Uses the caller's last successful version as the milestone argument, so the history
            // is not queried for it as it is in DeleteBackupVersions.
            var retentionVersions = GetRetentionVersions(
                retentionPolicy,
                backupHistoryManager,
                lastSuccessfulBackupMilestone: lastSuccessfulBackupVersion);

            // Get the history file info first to determine if we need to do anything at all
            if (retentionVersions.DeleteVersionList.Any())
            {
                // The history is saved before the session deletes the data, the same order as in
                // DeleteBackupVersions.
                UpdateBackupHistoryDb(
                    backupHistoryManager,
                    retentionVersions,
                    cancellationToken);

                // Like PerformInlineRetentionOnEntity, this takes the versions to keep, not the
                // ones to delete.
                storeBackupSession.DeleteBackupVersions(retentionVersions.KeepVersionList);
            }
        }

        /// <summary>
        ///     Get the last successful milestone version.
        ///     This is important for full type retention.
        /// </summary>
        private static DateTime GetLastSuccessfulMilestoneVersion(IBackupHistoryManager historyManager, CancellationToken cancellation)
        {
            // The milestone filter keeps only StartMilestone, Immediate and Full entries, plus
            // entries whose type is null.
            return GetLastSuccessfulVersion(historyManager, cancellation, milestoneOnly: true);
        }

        /// <summary>
        /// Returns the timestamp of the newest successful history entry. When milestoneOnly is set,
        /// only milestone-type entries count.
        /// </summary>
        private static DateTime GetLastSuccessfulVersion(
            IBackupHistoryManager historyManager,
            CancellationToken cancellation,
            bool milestoneOnly = false)
        {
            // Creates the backup data if it is missing, so the history query below has a store to
            // read. It is opened without a write lock because this path only reads.
            historyManager.GetOrCreateBackupData(cancellationToken: cancellation, allowCreate: true);

            // We only need the last successful version to highlight for the retention policy, so take a maximum of 1
            // Only need this last version opposed to all history now as we don't need to report on what we keep in this flow.
            return historyManager.GetLatestHistoryEntries(
                    1,
                    BaseResult.Success,
                    true,
                    milestoneOnly
                        ? new CdpBackupHistoryType?[]
                            { CdpBackupHistoryType.StartMilestone, CdpBackupHistoryType.Immediate, CdpBackupHistoryType.Full, null }
                        : null,
                    Sorting.Descending)
                .Single().VersionTimestamp;
        }

        /// <summary>
        /// Applies the policy to the full history, traces every version marked for deletion, and
        /// returns the lists with the delete list sorted newest first.
        /// </summary>
        private static RetentionVersions GetRetentionVersions(IRetentionPolicy retentionPolicy,
            IBackupHistoryManager backupHistoryManager, DateTime? lastSuccessfulBackupMilestone)
        {
            // int.MaxValue asks for every history entry. Maintained entries are filtered out
            // before the policy sees them.
            var deleteVersions = retentionPolicy.ApplyPolicy(
                backupHistoryManager.GetLatestHistoryEntries(int.MaxValue, true).Where(entry => !entry.Maintained),
                lastSuccessfulBackupMilestone);

            var msg = new StringBuilder();
            // Only the counts and the delete timestamps are traced. The kept versions are not
            // listed one by one.
            msg.Append($"The retention policy returned {deleteVersions.DeleteVersionList.Count} versions to delete ({deleteVersions.KeepVersionList.Count} versions to keep)");
            foreach (var deletedVersion in deleteVersions.DeleteVersionList)
            {
                msg.AppendLine();
                // The format has second precision plus a zone suffix and day name, for example
                // "2021-03-04T10:00:00Z Thu". InvariantCulture keeps the output the same on every
                // machine locale.
                msg.Append("\t" + deletedVersion.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK ddd", CultureInfo.InvariantCulture));
            }
            Tracer.Info(msg.ToString(), _type, "GetRetentionVersions");

            // Maintained versions cannot be deleted by the retention manager - but they still have to 
            // consume any marked blocks by:
            // on the secondary - inline the consume with the delete.
            // on primary - part of the next finalization process.
            // this means that there's a need for a maintained version hold-watch on the primary. there is now
            // that's how this list is generated. 
            // it relies on knowing all version on primary incl. those marked for delete, as the generation procedure starts
            // to look for maintained versions from oldest to newest and irrespectively of their type, marks newer .diffs
            // and .increments for deleion.

            deleteVersions.DeleteVersionList = deleteVersions.DeleteVersionList.OrderByDescending(x => x).ToList();
            // DeleteVersionList has been replaced with a new list sorted newest first.
            return deleteVersions;
        }

        /// <summary>
        ///     Update the entity's history in case versions were removed in the retention policy.
        ///     The save should be done after the retention call, and thats that this function performs.
        /// </summary>
        private static void UpdateBackupHistoryDb(IBackupHistoryManager history,
            RetentionVersions retentionVersions, CancellationToken cancellationToken)
        {
            // Removes every maintained entry and every entry whose timestamp is in the delete
            // list, then saves.
            Tracer.Info("Getting history entries", _type, "UpdateBackupHistoryDb");
            // History timestamps are re-marked as UTC before the lookup, because DateTime equality
            // compares ticks only. This assumes the stored values are UTC values whose kind was
            // lost.
            var entriesToRemove =
                history.GetLatestHistoryEntries(int.MaxValue, true)
                    .Where(x => x.Maintained || retentionVersions.DeleteVersionList.Contains(DateTime.SpecifyKind(x.VersionTimestamp, DateTimeKind.Utc)));

            // Remove the entries from the history table (in the same transaction, so this is rarely comitted half way).
            history.RemoveHistoryEntries(entriesToRemove);

            //Saving
            Tracer.Info("Saving backup data",_type,"UpdateBackupHistoryDb");
            // The single save that makes the removals above persistent.
            history.SetBackupData(cancellationToken);
        }
    }
}
