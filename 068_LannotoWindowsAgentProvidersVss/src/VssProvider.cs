/*
 * Takes VSS snapshots of a list of volumes through the native interop wrappers, and deletes or
 * looks up existing snapshots by ID. TakeSnapshot runs a fixed sequence under a lock: initialise
 * the native session, rotate the VSS log file, check writer overrides from the override folder,
 * add each volume as a source path, prepare writers, check shadow storage, start a shadow copy
 * set, make a full shadow copy, then read back source paths and snapshot IDs by position. After a
 * successful initialise, every exit path reaches Cleanup once, through the sessionOpen flag and
 * the finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lannoto.Common.Tracing.Sources;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Contracts.Interfaces;
using Lannoto.WindowsAgent.Resources.Strings;
using static Lannoto.WindowsAgent.Providers.Vss.VssNetApi;
using Lannoto.WindowsAgent.Contracts.Exceptions;

namespace Lannoto.WindowsAgent.Providers.Vss
{
    public class VssProvider : IVssProvider
    {
        readonly IFolderPaths folderPaths;
        readonly ITimeStamps timeStamps;
        readonly ITraceSource logger;

        public VssProvider(IFolderPaths folderPaths, ITimeStamps timeStamps, ITraceSource logger)
        {
            this.folderPaths = folderPaths;
            this.timeStamps = timeStamps;
            // A null logger is replaced with an unnamed TraceSource, so every later logging call
            // can assume a logger.
            this.logger = logger ?? new TraceSource(string.Empty, true);
        }


        /// <summary>
        /// The order of volumeIds matters: each volume's source path and snapshot ID are read back
        /// by its index in this list. A null list throws at Count before the try block, so it is
        /// not wrapped in ShadowCopyException.
        /// </summary>
        public List<ShadowCopyDetails> TakeSnapshot(string sessionIdentifier, List<string> volumeIds)
        {
            logger.Info("Taking snapshot for " + volumeIds.Count + " volumes", this, "TakeSnapshot");
            foreach (var id in volumeIds)
            {
                logger.Info("Volume ID: " + id, this, "TakeSnapshot");
            }
            // Serialises TakeSnapshot calls on this instance, so one call's sequence of native
            // calls is not interleaved with another's.
            lock (this)
            {
                bool sessionOpen = false;
                try
                {
                    logger.Info("Initialising", this, "TakeSnapshot");

                    var results = new List<ShadowCopyDetails>();


                    if (Session.Initialise() != 0)
                    {
                        throw new ShadowCopyException("CannotInitialiseShadowCopy", typeof(WindowsAgentStrings));
                    }

                    // Set only after Initialise returns 0, so a failed initialise never triggers a
                    // Cleanup in the finally block.
                    sessionOpen = true;

                    if (!Directory.Exists(folderPaths.VssLogsFolder))
                    {
                        logger.Info("Creating log folder", this, "TakeSnapshot");
                        Directory.CreateDirectory(folderPaths.VssLogsFolder);
                    }

                    logger.Info("Opening log file", this, "TakeSnapshot");
                    if (Session.RotateLogFile(Path.Combine(folderPaths.VssLogsFolder, timeStamps.GetLogFileWithTimestamp(""))) != 0)
                        throw new ShadowCopyException("CannotOpenLogFile", typeof(WindowsAgentStrings));

                    logger.Info("Checking writer overrides", this, "TakeSnapshot");
                    HelperMethods.CheckWriterOverride(Path.Combine(folderPaths.OverrideFolder, "writer_overrides.txt"), logger, this);

                    logger.Info("Adding source paths", this, "TakeSnapshot");
                    foreach (var source in volumeIds)
                    {
                        Session.AddSourcePath(source);
                    }

                    logger.Info("Preparing shadow", this, "TakeSnapshot");
                    // The session identifier is parsed as the GUID of the writer to exclude; a
                    // string that is not a GUID throws FormatException, which the catch-all below
                    // wraps as ShadowCopyFailed.
                    if (Process.PrepareShadow(sessionIdentifier) != 0)
                    {
                        throw new ShadowCopyException("ErrorWhilePreparingShadowCopyWriters", typeof(WindowsAgentStrings));
                    }

                    logger.Info("Checking shadow storage", this, "TakeSnapshot");
                    HelperMethods.ShadowStorageCheck(volumeIds, logger, this);

                    logger.Info("Starting shadow copy set", this, "TakeSnapshot");
                    var guid = Process.StartShadowCopySet();
                    logger.Info("Set ID = " + guid, this, "TakeSnapshot");
                    // An empty set ID means no set was started. Cleanup runs here, and sessionOpen
                    // is cleared first so that the finally block does not call Cleanup a second
                    // time.
                    if (guid == System.Guid.Empty)
                    {
                        sessionOpen = false;
                        var ret = Session.Cleanup(false);
                        if (ret != 0)
                            logger.Warn("Cleanup failed with error code: " + ret, this, "TakeSnapshot");
                        
                        throw new ShadowCopyException("ErrorWhilePreparingShadowCopy", typeof(WindowsAgentStrings));
                    }

                    logger.Info("Main shadow copy process", this, "TakeSnapshot");
                    var providerGuid = new System.Guid("b5946137-7b9f-4925-af80-51abd60b20d5");
                    // The fixed provider GUID above is passed as the default provider, and the
                    // backup type is always full.
                    var ret2 = Process.MakeShadow(VssBackupType.VSS_BT_FULL, providerGuid);

                    if (ret2 != 0)
                    {
                        logger.Info("ERROR: " + ret2, this, "TakeSnapshot");

                        // Codes 2560 to 2581 name the failing volume by index: for example, 2562
                        // reports volumeIds[2]. If that index is past the end of the list, the
                        // out-of-range exception is wrapped by the catch-all as ShadowCopyFailed.
                        if (ret2 >= 2560 && ret2 <= 2581)
                        {
                            throw new ShadowCopyException("ErrorWhilePreparingShadowCopy", typeof(WindowsAgentStrings), volumeIds[ret2 - 2560].ToString());
                        }

                        throw new ShadowCopyException("ShadowCopyFailed", typeof(WindowsAgentStrings), ret2.ToString());
                    }

                    logger.Info("Make shadow completed", this, "TakeSnapshot");

                    // GetSource(count) reads the current position and GetSnapshotId(count++) then
                    // advances it; initialiser order makes both read the same index. The trim
                    // removes the trailing backslash that GetSource keeps.
                    int count = 0;
                    foreach (string id in volumeIds)
                    {
                        results.Add(new ShadowCopyDetails
                                        {
                                            VolumeId = id,
                                            VssSourcePath = Process.GetSource(count).TrimEnd(new[] { '\\' }),
                                            SnapshotId = SnapshotManagement.GetSnapshotId(count++),
                                            SnapshotSetId = guid
                                        });
                    }

                    foreach (var item in results)
                    {
                        logger.Info("ShadowCopy: Volume " + item.VolumeId + ", SnapshotId: " + item.SnapshotId + ", SnapshotSetId: " + item.SnapshotSetId + ", SourcePath: " + item.VssSourcePath, this, "TakeSnapshot");
                    }

                    logger.Info("Process completed, will call cleanup", this, "TakeSnapshot");

                    // This cleanup only runs on success. On the error paths after initialise, the
                    // session is cleaned up in the finally block below.
                    sessionOpen = false;
                    // Cleanup(true) reports success to the native layer. A non-zero result is only
                    // logged, and the results are still returned.
                    ret2 = Session.Cleanup(true);
                    if (ret2 != 0)
                        logger.Warn("Cleanup failed with error code: " + ret2, this, "TakeSnapshot");

                    logger.Info("Cleanup finished", this, "TakeSnapshot");

                    return results;
                }
                catch (ShadowCopyException)
                {
                    // Rethrown unchanged so that the general catch below does not wrap it a second
                    // time.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other failure, such as a bad GUID string or an IO error while creating
                    // the log folder, becomes ShadowCopyFailed with the original exception inside.
                    throw new ShadowCopyException("ShadowCopyFailed", typeof(WindowsAgentStrings), ex);
                }
                finally
                {
                    // True only when Initialise succeeded and neither Cleanup call above has run
                    // yet.
                    if (sessionOpen)
                    {
                        var ret3 = Session.Cleanup(false);
                        if (ret3 != 0)
                            logger.Warn("Cleanup failed with error code: " + ret3, this, "TakeSnapshot");
                    }
                }
            }
        }

        public void DeleteSnapshot(System.Guid snapshotId)
        {
            logger.Info("Deleting snapshot: " + snapshotId, this, "DeleteSnapshot");
            SnapshotManagement.DeleteShadowCopy(snapshotId);
        }

        public bool SnapshotExists(System.Guid snapshotId)
        {
            logger.Info("Checking for snapshot: " + snapshotId, this, "SnapshotExists");
            // Scans every existing snapshot ID parsed from the native strings; a malformed string
            // throws FormatException out of this method.
            foreach (System.Guid existingSnapshot in SnapshotManagement.ListSnapshotIds())
            {
                logger.Info("Checking: " + snapshotId, this, "SnapshotExists");
                if (existingSnapshot.Equals(snapshotId))
                    return true;
            }
            logger.Info("Not found", this, "SnapshotExists");
            return false;
        }
    }
}
