/*
 * Deletes the oldest subdirectories of a path until its total size is at or below a byte limit.
 * The limit is given in MB, and it may be capped at a tenth of the free space passed in.
 * Subdirectories are optionally filtered by an include list and ordered by last-modified time. The
 * newest ones are set aside, and the rest are deleted oldest first, subject to an age gate, while
 * a running size total decides when to stop. Every exception is caught and logged, so callers
 * never see a failure.
 */
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Base.IO;
using Lannoto.Contracts.Interfaces.PathBuilders;

namespace Lannoto.Providers.PathBuilders
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Provider designed specifically to take care of cleaning up old data
    /// </summary>
    public class RotationManager : IRotationManager
    {
        /// <summary>
        /// Trims old directories from specified path
        /// </summary>
        /// <param name="path">Path to trim</param>
        /// <param name="maximumSize">Maximum size, in MB</param>
        /// <param name="logProvider">Logger to write trace output</param>
        /// <param name="currentFreeSpace">Free space remaining in path</param>
        /// <param name="skipLatest">How many latest entries to skip even if folder size is too big</param>
        /// <param name="includeList">Only trim older folders, not in active list</param>
        /// <param name="deleteOlderThanDays">Only delete folders older that the specified number of days</param>
        public void TrimTempDataBySize(string path, long maximumSize, ILogProvider logProvider = null, long currentFreeSpace = -1, int skipLatest = 3, List<string> includeList = null, int deleteOlderThanDays = 3)
        {
            // Falls back to a BlankLogProvider so the Trace calls below never need a null check.
            var log = logProvider ?? new BlankLogProvider();

            try
            {
                // Converts megabytes to bytes; for example, 500 becomes 524,288,000.
                maximumSize *= 1024 * 1024;
                log.Trace(GetType().Name, "Trimming folder: " + path + " with a maximum size of: " + maximumSize);
                if (currentFreeSpace > 0)
                {
                    log.Trace(GetType().Name, "Free space parameter passed as: " + currentFreeSpace);
                    // Only a positive value caps the limit. For example, 2,000,000,000 free bytes
                    // gives 200,000,000, which replaces a larger 524,288,000 limit. The default of
                    // -1 skips the cap.
                    currentFreeSpace /= 10;
                    log.Trace(GetType().Name, "Calculated max space to be taken up as: " + currentFreeSpace);
                    
                    maximumSize = Math.Min(maximumSize, currentFreeSpace);
                    log.Trace(GetType().Name, "Final value after capping calculated as: " + maximumSize);
                }
                if (!FolderOp.Exists(path))
                {
                    log.Trace(GetType().Name, "Folder does not exist");
                    return;
                }
                var size = FolderOp.GetSize(path);
                log.Trace(GetType().Name, "Calculated size as " + size);
                // A size exactly equal to the limit counts as within it.
                if (size <= maximumSize)
                {
                    log.Trace(GetType().Name, "Size is below maximum - returning.");
                    return;
                }
                log.Trace(GetType().Name, "Sorting folders...");
                var directories = FolderSearch.GetDirectories(path);
                // Keying by time keeps entries in ascending order, oldest at index 0 and newest at
                // the end. The skip loop and the deletion loop both rely on that order.
                var folders = new SortedList<DateTime, string>();
                foreach (var directory in directories)
                {
                    // A null list makes every subdirectory a candidate. Otherwise only directories
                    // whose string matches a list entry exactly are kept.
                    if (includeList != null && !includeList.Contains(directory))
                    {
                        log.Trace(GetType().Name, "Skipping active folder not specified in include list: " + directory);
                        continue;
                    }

                    var created = FileTime.GetDirectoryLastModifiedTime(directory);
                    // Keys must be unique, so a colliding time is moved forward one second at a
                    // time until it is free. For example, two folders modified at 10:00:00 get
                    // 10:00:00 and 10:00:01. The later age check uses this shifted time.
                    while (folders.ContainsKey(created))
                    {
                        created = created.AddSeconds(1);
                    }

                    folders.Add(created, directory);
                }
                log.Trace(GetType().Name, "Found: " + folders.Count + " folders");
                // This counts only folders that passed the include filter. With three or fewer,
                // nothing is deleted whatever skipLatest is.
                if (folders.Count <= 3)
                {
                    log.Trace(GetType().Name, "Not enough folders to process... quitting");
                    log.Trace(GetType().Name, "Finished processing all folders");
                    return;
                }
                for (var i = 0; i < skipLatest; i++)
                {
                    // The skipLatest newest folders are always excluded by this loop, e.g. 5 folders
                    // with skipLatest 3 leave 2 candidates, the oldest ones.
                    if (folders.Count == 0)
                    {
                        break;
                    }
                    log.Trace(GetType().Name, "Ignoring latest folder: " + folders.Values[folders.Count - 1]);
                    // Removing the last index drops the newest remaining folder.
                    folders.RemoveAt(folders.Count - 1);
                }
                foreach (var directory in folders)
                {
                    try
                    {
                        // Measured before deletion so this amount can be subtracted from the
                        // running total.
                        var sz = FolderOp.GetSize(directory.Value);
                        //Only delete by age if retention is enabled
                        if (deleteOlderThanDays <= 0 || DateTime.Now.Subtract(directory.Key).TotalDays >= deleteOlderThanDays)
                        {
                            FolderOp.Delete(directory.Value);
                            size -= sz;
                            log.Trace(GetType().Name, "Deleted: " + directory.Value);
                            log.Trace(GetType().Name, "Deleted: " + sz + " bytes. Total size is now: " + size);
                            // Stopping here leaves the newer candidates untouched once the limit
                            // is met.
                            if (size <= maximumSize)
                            {
                                log.Trace(GetType().Name, "Total size is now: " + size + " - returning.");
                                return;
                            }
                        }
                        else
                        {
                            log.Trace(GetType().Name,
                                $"{directory.Value} not deleted since it is not older than {deleteOlderThanDays} days");
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Trace(GetType().Name, "Cannot delete, skipping folder: " + directory, ex);
                        // The whole path is re-measured because the failed step may have left the
                        // running total wrong. If this measurement throws, the outer catch ends
                        // the trim.
                        size = FolderOp.GetSize(path);
                        log.Trace(GetType().Name, "Recalculated size as " + size);
                    }
                }
                // Reached when every candidate was tried without getting under the limit.
                log.Trace(GetType().Name, "Finished processing all folders");
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so the caller gets no signal that
                // trimming failed.
                log.Trace(GetType().Name, "Cannot trim folder", ex);
            }
        }
    }
}
