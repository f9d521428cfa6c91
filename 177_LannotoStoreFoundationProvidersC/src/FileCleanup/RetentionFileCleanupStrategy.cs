/*
 * Chooses retention-related files to delete for each entity and id. Files are grouped by their
 * payload's entity, then by its id, and each group is handled on its own. For each group, the
 * retention cleanup cutoff is fetched from the store and deserialized. If the group has link solo
 * files, those at or before the cutoff's LinkSoloCutoff are selected, together with whatever the
 * timestamped strategy picks from the group's cutoff files. Otherwise every cutoff file in the
 * group is selected. A failure for a group is logged and leaves that group with nothing to delete.
 * Work is deferred until the result is enumerated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Contracts.FilePayloads;

namespace Lannoto.Store.Foundation.Providers.Common.FileCleanup
{
    public class RetentionFileCleanupStrategy : IFileCleanupStrategy
    {
        private readonly IStore _store;
        private readonly IFileCleanupStrategy _timestampedFileCleanupStrategy;

        public RetentionFileCleanupStrategy(
            IStore store, 
            IFileCleanupStrategy timestampedFileCleanupStrategy)
        {
            _store = store;
            _timestampedFileCleanupStrategy = timestampedFileCleanupStrategy;
        }

        public IEnumerable<FileMetadata> GetFilesToDelete(IEnumerable<FileMetadata> files)
        {
            return
                files
                    .GroupBy(f => ((EntityPayload)f.Payload).Entity)
                    .SelectMany(g => 
                        g.GroupBy(entityFiles => ((EntityIdPayload)entityFiles.Payload).Id)
                         .SelectMany(entityIdFiles =>
                         {
                             try
                             {
                                 // Indexing by category lets the branches below look up link solos
                                 // and cutoff files directly.
                                 var retentionCleanupFilesByFileCategory = entityIdFiles
                                .GroupBy(rcf => rcf.Category)
                                .ToDictionary(rcf => rcf.Key, rcf => rcf.ToList());

                                 // Identifies the cutoff file for this entity and id. It is
                                 // fetched before the branch, so a missing or unreadable cutoff
                                 // also keeps the group's cutoff files from being selected in the
                                 // else branch.
                                 var rcCutoff = new FileMetadata(
                                     FileCategory.RetentionCleanupCutoff,
                                     new EntityIdPayload(g.Key, entityIdFiles.Key));

                                 RetentionCleanupCutoff cutoff = null;
                                 using (var cutoffStream = new MemoryStream())
                                 {
                                     _store.FetchFile(
                                        cutoffStream,
                                        new FileSite(rcCutoff), System.Threading.CancellationToken.None);
                                     // The stream is rewound after the fetch so the deserializer
                                     // reads from the start of the data.
                                     cutoffStream.Position = 0;
                                     cutoff = RetentionCleanupCutoffSerializer.Deserialize(cutoffStream);
                                 }

                                 IEnumerable<FileMetadata> filesToDelete;
                                 if (retentionCleanupFilesByFileCategory.ContainsKey(FileCategory.LinkSolo))
                                 {
                                     filesToDelete = Array.Empty<FileMetadata>();
                                     List<FileMetadata> linkSolos;
                                     if (retentionCleanupFilesByFileCategory.TryGetValue(FileCategory.LinkSolo, out linkSolos))
                                     {
                                         // For example, with LinkSoloCutoff at 10:00, link solos
                                         // stamped 09:00 and 10:00 are selected and one stamped
                                         // 11:00 is kept.
                                         filesToDelete = filesToDelete.Concat(
                                             linkSolos.Where(
                                                 linkSolo => ((EntityIdTimestampPayload)linkSolo.Payload).Timestamp <= cutoff.LinkSoloCutoff));
                                     }

                                     List<FileMetadata> cutoffFiles;
                                     if (retentionCleanupFilesByFileCategory.TryGetValue(FileCategory.RetentionCleanupCutoff, out cutoffFiles))
                                     {
                                         // When link solos exist, cutoff files are not all
                                         // deleted. Only those the timestamped strategy returns
                                         // are added.
                                         filesToDelete = filesToDelete.Concat(
                                             _timestampedFileCleanupStrategy.GetFilesToDelete(cutoffFiles));
                                     }
                                 }
                                 else
                                 {
                                     List<FileMetadata> rcFilesToDelete;
                                     // With no link solos, every cutoff file in the group is
                                     // selected. If the group has no cutoff files either, nothing
                                     // is selected.
                                     if (!retentionCleanupFilesByFileCategory.TryGetValue(FileCategory.RetentionCleanupCutoff, out rcFilesToDelete))
                                     {
                                         filesToDelete = Array.Empty<FileMetadata>();
                                     }
                                     else
                                     {
                                         filesToDelete = rcFilesToDelete;
                                     }
                                 }

                                 return filesToDelete;
                             }
                             catch (Exception ex)
                             {
                                 // Logs the entity and id and returns an empty set, so one bad
                                 // group does not stop the other groups.
                                 Tracer.Warn(
                                     $"Error while getting link solos to delete for entity {g.Key} and PPF {entityIdFiles.Key}", 
                                     ex, 
                                     caller: this);
                                 return Array.Empty<FileMetadata>();
                             }
                         }));
        }
    }
}
