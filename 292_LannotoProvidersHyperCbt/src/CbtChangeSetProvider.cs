/*
 * Tracks changed blocks of virtual machine drives for backup. It opens and closes per-drive
 * changesets around snapshots, reads the .cbt files of closed changesets to return changed block
 * offsets or merged byte ranges, and decides whether a drive's tracking can be used for the next
 * backup. All of this works on the shared driveIndex of CbtDriveInfo entries and is serialized by
 * cbtChangeSetLock. StopSnapshot expects each drive's newest changeset to come from the
 * StartSnapshot call with the same reference id, while validation and range reading only use
 * Closed changesets. An exception caught in the main operations sets FaultedState, after which
 * they refuse further work; CbtDtCompare and CbtSendNotification report comparison and status
 * results through CallHomeLogic.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections;
using System.Linq;
using System.Reflection;
using Lannoto.Base.IO;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.CBT;
using Lannoto.Contracts.Interfaces.CBT;
using Lannoto.Contracts.Interfaces.DataTransfer;
using Lannoto.Contracts.Interfaces.ErrorReport;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.HyperCbt.Helpers;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.PreloadedConfig;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.HostManagement;
using System.Management.Automation;
using Job = Lannoto.Contracts.Data.Jobs.Job;
using HostOperatingSystemType = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType;

namespace Lannoto.Providers.HyperCbt
{ 
    /// <summary>
    /// Holds the changeset state for every tracked drive and is the entry point for snapshot start
    /// and stop, validation, deletion and change reading. The operations that touch driveIndex take
    /// cbtChangeSetLock, so only one of them works on the changesets at a time. The two reporting
    /// methods run without the lock.
    /// </summary>
    public class CbtChangesetProvider : ICbtChangesetProvider
    {
		#region Class members and constructors
        /// <summary>
        /// Used for host queries: replica destination checks, VM process uptime, operating system
        /// version, and drive and memory hardware details for reports.
        /// </summary>
        readonly IHostEnvironmentProvider hostEnvironmentProvider;
        /// <summary>
        /// Passed on unchanged to CbtReporter whenever a call home record is sent.
        /// </summary>
        readonly ILicensing licensingProvider;
		
        /// <summary>
        /// Product details shared by every call home record. CbtDtCompare and CbtSendNotification
        /// overwrite its LicenseKey and TrackingCode from each job's preloaded config outside the
        /// lock, so it carries the values of the latest job that had such a config.
        /// </summary>
        readonly CbtProductDetailsCallHomeInfo cbtProductDetailsCallHomeInfo;
        /// <summary>
        /// Maps a lowercased drive path to that drive's tracking info and changeset list. Every
        /// lookup here lowercases the path first, and StartSnapshot compares VmId against a
        /// lowercased id, so entries are expected to hold lowercase paths and ids. The reference
        /// passed to the constructor is kept as given.
        /// </summary>
        readonly CbtSafeDictionary<string, CbtDriveInfo> driveIndex;

        /// <summary>
        /// Guards driveIndex and the changesets inside it. C# lock is re-entrant on the same
        /// thread, which lets ValidateCbtForDrive call DeleteOldChangeSets while it already holds
        /// this lock.
        /// </summary>
        readonly object cbtChangeSetLock = new object();

        /// <summary>
        /// Fallback contact address for reports and call home records when the job's preloaded
        /// config has no ContactDetails.
        /// </summary>
        readonly string customerEmail;
        readonly string driverVersionInfo;

        /// <summary>
        /// Remembers power state changes per VM. CheckForUptimeVariation reads it when a VM is off
        /// and removes the VM's entry when the VM is found running.
        /// </summary>
        Helpers.VmPoweredStates vmPoweredStates;
        
        /// <summary>
        /// Start of the current 24 hour error report window. A default DateTime lies far in the
        /// past, so the first mismatch always resets errorReportCount.
        /// </summary>
        DateTime lastTimeExceededReportCount = new DateTime();
        /// <summary>
        /// Number of uploads in the current window. CbtDtCompare allows an upload only while this
        /// is below 1.
        /// </summary>
        int errorReportCount = 0;

        readonly ILogProvider logProvider;
        /// <summary>
        /// True from the start of construction until every argument is stored, then set again by
        /// any caught exception in the snapshot, deletion, validation and reporting methods.
        /// Nothing in this class clears it after construction. Once it is set,
        /// GetChangeSetForDrive_YieldPair yields nothing, GetRanges throws, DeleteOldChangeSets
        /// does nothing, and StartSnapshot, StopSnapshot and ValidateCbtForDrive return false.
        /// </summary>
        public bool FaultedState { get; private set; }
        #endregion
		
        /// <summary>
        /// Log helper method
        /// </summary>
        /// <param name="methodName"></param>
        /// <param name="message"></param>
        protected void Log(string methodName, string message, Exception ex = null)
        {
            // Both branches label the entry with the runtime type name plus the given method name.
            // The exception, when one is given, goes to the trace along with the message.
            if (ex == null)
            {
                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), methodName),
                    message);
            }
            else
            {
                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), methodName),
                    message, ex);
            }
        }

        /// <summary>
        /// Writes every drive index entry inside a named log region, so the trace shows changeset
        /// state before and after each mutation. Every caller already holds cbtChangeSetLock while
        /// it runs.
        /// </summary>
        void LogChangesets(string message)
        {
            this.logProvider.StartRegion(
                this.logProvider.GetTypeMethodLabel(this.GetType().ToString(),
                    MethodBase.GetCurrentMethod().Name),
                    message);
            // The finally closes the region even if writing an entry throws, which keeps region
            // starts and ends paired in the log.
            try
            {
                foreach (KeyValuePair<string, CbtDriveInfo> kv in this.driveIndex)
                {
                    Log(MethodBase.GetCurrentMethod().Name, kv.ToString());
                }
            }
            finally
            {
                this.logProvider.EndRegion(
                    this.logProvider.GetTypeMethodLabel(this.GetType().ToString(),
                        MethodBase.GetCurrentMethod().Name),
                message);
            }
        }

        /// <summary>
        /// Constructing the CBT changeset provider
        /// </summary>
		public CbtChangesetProvider(IHostEnvironmentProvider hostEnvironmentProvider,
            ILicensing licensingProvider,
            CbtSafeDictionary<string, CbtDriveInfo> driveIndex,
            CbtProductDetailsCallHomeInfo cbtProductDetailsCallHomeInfo,
            ILogProvider logProvider,
            string customerEmail,
            string driverVersionInfo)
        {
            // Stays true unless every check below passes and all fields are assigned; the last
            // line of the constructor clears it.
            this.FaultedState = true;

            // The five dependencies are required. customerEmail and driverVersionInfo may be null
            // or empty and are only copied into reports.
            if (hostEnvironmentProvider == null)
            {
                throw new ArgumentNullException("hostEnvironmentProvider");
            }
            if (licensingProvider == null)
            {
                throw new ArgumentNullException("licensingProvider");
            }
            if (cbtProductDetailsCallHomeInfo == null)
            {
                throw new ArgumentNullException("cbtProductDetailsCallHomeInfo");
            }
            if (driveIndex == null)
            {
                throw new ArgumentNullException("driveIndex");
            }
            if (logProvider == null)
            {
                throw new ArgumentNullException("logProvider");
            }

            this.hostEnvironmentProvider = hostEnvironmentProvider;
            this.licensingProvider = licensingProvider;

            this.cbtProductDetailsCallHomeInfo = cbtProductDetailsCallHomeInfo;
            this.driveIndex = driveIndex;

            this.customerEmail = customerEmail;
            this.driverVersionInfo = driverVersionInfo;

            // Built from the argument logProvider, which the checks above have already shown to be
            // non-null.
            this.vmPoweredStates = new VmPoweredStates(logProvider);

            this.logProvider = logProvider ?? new BlankLogProvider();
			
            this.FaultedState = false;
        }

        /// <summary>
        /// Get changed block offsets for drive
        /// </summary>
        /// <param name="vmId"></param>
        /// <param name="drivePath"></param>
        /// <param name="fromChangeSetId"></param>
        /// <returns></returns>
        public IEnumerable<long> GetChangeSetForDrive_YieldPair(
            string vmId,
            string drivePath,
            string fromChangeSetId)
        {
            // Because this method is an iterator, none of its body runs until the caller starts
            // enumerating. The faulted check, the argument check and the drive lookup all happen
            // on the first MoveNext, and any exception surfaces there rather than at the call. In
            // the faulted state the sequence is simply empty.
            if (this.FaultedState)
                yield break;

            // The lock is taken on the first MoveNext and held across every yield until
            // enumeration finishes or the enumerator is disposed. Callers should therefore
            // enumerate with foreach or dispose the enumerator, or other changeset operations keep
            // waiting.
            lock (this.cbtChangeSetLock)
            {
                this.Log("GetChangeSetForDrive_YieldPair", ">>>>>>>>>>");

                // Only drivePath is used for the lookup; vmId is lowercased and logged only.
                vmId = vmId.ToLower();
                drivePath = drivePath.ToLower();

                this.Log(
                    "GetChangeSetForDrive_YieldPair",
                    "VmId: " + vmId +
                    " DrivePath: " + drivePath +
                    " fromChangeSetId:" + fromChangeSetId +
                    " inclusiveFrom : " + fromChangeSetId);

                // Only emptiness is checked. Which changesets are read depends on their status
                // below, not on this id.
                if (String.IsNullOrEmpty(fromChangeSetId))
                {
                    throw new ArgumentException("fromChangeSetId is null or empty");
                }

                // The path was lowercased above to match the index keys. A null result is turned
                // into an ArgumentException.
                CbtDriveInfo driveObject = driveIndex[drivePath];
                this.Log("GetChangeSetForDrive_YieldPair", "Loaded drive info");

                if (driveObject == null)
                {
                    throw new ArgumentException("Drive Id not found");
                }

                // Changesets are read in the order the drive holds them, and every Closed one
                // contributes offsets.
                foreach (CbtChangeSetInfo changeset in driveObject.ChangeSets)
                {
                    string changesetID = changeset.Id;
                    string changesetPath = changeset.FullPath;
                    CbtChangeSetInfo.State status = changeset.Status;

                    this.Log("GetChangeSetForDrive_YieldPair", "Checking changeset: " + changesetID);

                    // only open completed changesets
                    if (status != CbtChangeSetInfo.State.Closed)
                    {
                        this.Log("GetChangeSetForDrive_YieldPair",
                            "Changeset cannot be opened because its status is " + status + "(" + changesetPath + "\\" + changesetID + ")");
                        continue;
                    }

                    // since changeset is closed, get list of cbt files
                    string searchPattern = changesetID + ".*.cbt";
                    // One changeset can own several files whose names begin with its id and end in
                    // .cbt, all in the changeset's folder. They are processed in the order
                    // FolderSearch returns them.
                    var changesetCbtFiles = new List<string>(FolderSearch.GetFilePattern(changesetPath, searchPattern));

                    this.Log("GetChangeSetForDrive_YieldPair",
                        "ChangeSet " +
                        changesetPath +
                        "\\" +
                        changesetID + ", total cbt files: " + changesetCbtFiles.Count);

                    // process cbt files
					this.Log("GetChangeSetForDrive_YieldPair", "Processing: " + changesetCbtFiles.Count + " files");
                    foreach (var changesetCbtFile in changesetCbtFiles)
                    {
                        this.Log("GetChangeSetForDrive_YieldPair", "Processing file: " + changesetCbtFile);

                        List<long> changedBlockOffsets;
                        // The parser hands back the offset list through an out parameter. A null
                        // list only skips this file; the remaining files and changesets are still
                        // read.
                        ChangeSetDataParser.GetChangeSetChangedBlocks(changesetCbtFile, this.logProvider,
                            out changedBlockOffsets);

                        this.Log("GetChangeSetForDrive_YieldPair", "File processed.");
                        if (changedBlockOffsets == null)
                            continue;

                        this.Log("GetChangeSetForDrive_YieldPair", "Sorting through " + changedBlockOffsets.Count + " raw changes...");
                        // The SortedList serves as an ordered set: a repeated offset is added
                        // once, and the keys come out ascending. Example: raw offsets 8192, 0,
                        // 8192 yield 0 and then 8192. Sorting and de-duplication are per file
                        // only, so the same offset can appear again from a later file or
                        // changeset.
                        SortedList<long, int> result = new SortedList<long, int>();
                        foreach (long blockOffset in changedBlockOffsets)
                        {
                            if (!result.ContainsKey(blockOffset))
                            {
                                result.Add(blockOffset, 0);
                            }
                        }

                        this.Log("GetChangeSetForDrive_YieldPair", "Sorted changes. Count is now " + result.Count);
                        foreach (var kvp in result)
                        {
                            yield return kvp.Key;
                        }
                        this.Log("GetChangeSetForDrive_YieldPair", "All changes returned");
                    }
                }

                this.Log("GetChangeSetForDrive_YieldPair", "<<<<<<<<<<");
            } //End lock

            // Reached after the lock block has been left, so the lock is already released when the
            // sequence ends.
            yield break;
        }

        /// <summary>
        /// Merges every closed changeset of a drive into a bitmap of fixed-size blocks, then yields
        /// (start, length) byte ranges for runs of changed blocks, clipped to driveLength. Like the
        /// offset enumerator, it is an iterator: its checks and throws happen on the first
        /// MoveNext, and the lock is held across its yields.
        /// </summary>
        public IEnumerable<LannotoTuple<long, long>> GetRanges(
            string vmId,
            string drivePath,
            string fromChangeSetId,
            long driveLength,
            int maxMemory = 64 * 1024 * 1024)
        {
            // At least one 64-bit word must fit in the budget. With 8 bytes the loop below can end
            // once the whole drive is a single block.
            if (maxMemory < 8)
            {
                throw new Exception("maxMemory cannot be smaller than 8");
            }

            if (driveLength < 0)
            {
                throw new Exception("driveLength cannot be negative");
            }

            // Unlike the offset enumerator, the faulted state here throws instead of yielding an
            // empty sequence.
            if (FaultedState)
            {
                throw new Exception("CBT_FAULTED");
            }

            // Finds the smallest power-of-two block size whose bitmap fits in maxMemory bytes.
            // Example: for a 1 TiB drive (2^40 bytes) with the default 64 MiB, log2 11 gives
            // 2048-byte blocks, 2^29 blocks, 2^23 words and 2^26 bytes, which equals maxMemory, so
            // the loop stops there. A zero-length drive stops at block size 1 with an empty bitmap
            // and yields no ranges.
            int log2blockSize = -1;
            long blocksInDrive;
            long numberOfLongs;

            do
            {
                log2blockSize++;
                long blockSize = ((long)1) << (int)log2blockSize;
                // Rounds up so a partial last block still gets a bit. Example: 5000 bytes with
                // 2048-byte blocks gives 3 blocks.
                blocksInDrive = (driveLength + blockSize - 1) >> ((int)log2blockSize);
                // Each word holds 64 block bits, again rounded up. Example: 3 blocks need 1 word.
                numberOfLongs = (blocksInDrive + 63) >> 6;
            } while ((numberOfLongs << 3) > maxMemory);

            // high is exclusive
            // low is inclusive

            var bitmap = new ulong[numberOfLongs];

            lock (this.cbtChangeSetLock)
            {
                // The name is read once and reused for the log lines below.
                var methodName = MethodBase.GetCurrentMethod().Name;

                vmId = vmId.ToLower();
                drivePath = drivePath.ToLower();

                this.Log(methodName, ">>>>>>>>>>");

                this.Log(
                    methodName,
                    "VmId: " + vmId +
                    " DrivePath: " + drivePath +
                    " fromChangeSetId:" + fromChangeSetId +
                    " inclusiveFrom : " + fromChangeSetId);

                if (String.IsNullOrEmpty(fromChangeSetId))
                {
                    throw new ArgumentException("fromChangeSetId is null or empty");
                }

                CbtDriveInfo driveObject = driveIndex[drivePath];
                this.Log(methodName, "Loaded drive info");

                if (driveObject == null)
                {
                    throw new ArgumentException("Drive Id not found");
                }

                // Tracks the furthest end of any raw entry before clipping, only to log that
                // tracking saw writes beyond the current drive size.
                long highestOffset = 0;
                foreach (CbtChangeSetInfo changeset in driveObject.ChangeSets)
                {
                    string changesetID = changeset.Id;
                    string changesetPath = changeset.FullPath;
                    CbtChangeSetInfo.State status = changeset.Status;

                    this.Log(methodName, "Checking changeset: " + changesetID);

                    // only open completed changesets
                    if (status != CbtChangeSetInfo.State.Closed)
                    {
                        this.Log(methodName,
                            "Changeset cannot be opened because its status is " + status + "(" + changesetPath + "\\" + changesetID + ")");
                        continue;
                    }

                    // since changeset is closed, get list of cbt files
                    string searchPattern = changesetID + ".*.cbt";
                    var changesetCbtFiles = new List<string>(FolderSearch.GetFilePattern(changesetPath, searchPattern));

                    this.Log(methodName,
                        "ChangeSet " +
                        changesetPath +
                        "\\" +
                        changesetID + ", total cbt files: " + changesetCbtFiles.Count);

                    // process cbt files
                    this.Log(methodName, "Building changeset bitmap from : "
                        + changesetCbtFiles.Count + "cbt files");
                    foreach (var changesetCbtFile in changesetCbtFiles)
                    {
                        this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ">>>>>");
                        this.Log(methodName, "Processing: " + changesetCbtFile);

                        List<KeyValuePair<long, long>> rawTracking;
                        // Each raw entry is a byte offset paired with a byte length. A null list,
                        // or an entry with a length of zero or less, sets no bits.
                        ChangeSetDataParser.GetRawTrackedData(changesetCbtFile, this.logProvider, out rawTracking);
                        if (rawTracking != null)
                        {
                            this.Log(methodName, "Got: " + rawTracking.Count + " raw changes");
                            if (rawTracking.Count > 0)
                            {
                                foreach (var rawEntry in rawTracking)
                                {
                                    if (rawEntry.Value > 0)
                                    {
                                        long endOffset = rawEntry.Key + rawEntry.Value;
                                        if (endOffset > highestOffset)
                                        {
                                            highestOffset = endOffset;
                                        }

                                        long bytesChanged = rawEntry.Value;
                                        // Entries that cross the end of the drive are clipped, and
                                        // entries starting at or past it are dropped. Example:
                                        // offset 4000, length 200 and driveLength 4096 give
                                        // endOffset 4200, so only 96 bytes are marked.
                                        if (endOffset > driveLength)
                                        {
                                            if (rawEntry.Key >= driveLength)
                                                continue;

                                            bytesChanged = driveLength - rawEntry.Key;
                                        }

                                        // Block numbers of the first and last byte touched, both
                                        // inclusive. Example: with 2048-byte blocks, offset 3000
                                        // and length 2000 cover bytes 3000 to 4999, so blocks 1 to
                                        // 2.
                                        long startBlock = rawEntry.Key >> ((int)log2blockSize);
                                        long endBlock = (rawEntry.Key + bytesChanged - 1) >> ((int)log2blockSize);

                                        // Block n lives in word n / 64, at bit n % 64 counted from
                                        // the least significant bit.
                                        int longStart = (int)(startBlock >> 6);
                                        int longEnd = (int)(endBlock >> 6);

                                        int bitStart = (int)(startBlock & 0x3f);
                                        int bitEnd = (int)(endBlock & 0x3f);

                                        // maskStart keeps bits bitStart to 63, and maskEnd keeps
                                        // bits 0 to bitEnd. maskEnd shifts twice because in C# a
                                        // single shift of a ulong by 64 acts as a shift by 0; for
                                        // bitEnd 63, shifting by 63 and then by 1 gives 0, and 0
                                        // minus 1 is all ones. Example: bits 3 to 5 give maskStart
                                        // ~0x7 and maskEnd 0x3F, whose AND is 0x38.
                                        ulong maskStart = ~((1UL << bitStart) - 1);
                                        ulong maskEnd = ((1UL << bitEnd << 1) - 1);

                                        // A range inside one word needs both masks. Otherwise the
                                        // first word is filled from bitStart upward, the last word
                                        // up to bitEnd, and every word in between is filled
                                        // completely.
                                        if (longStart == longEnd)
                                        {
                                            bitmap[longStart] |= maskStart & maskEnd;
                                        }
                                        else
                                        {
                                            bitmap[longStart] |= maskStart;
                                            bitmap[longEnd] |= maskEnd;

                                            for (int i = longStart + 1; i < longEnd; i++)
                                            {
                                                bitmap[i] = ulong.MaxValue;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "<<<<<");
                    }
                }

                // Only logged; bits past the drive were already left out by the clipping above.
                if (highestOffset > driveLength)
                {
                    this.Log(methodName,
                        "Encountered changes past the end of the current disk size, up to size " + highestOffset);
                }

                this.Log(methodName, "Generating regions from bitmap");

                // Scans bits in block order, where a startBlockOffset of -1 means no run is in
                // progress. A set bit starts a run or extends it; blocksRun starts at 1 to count
                // the starting block. The first clear bit after a run emits that run as bytes.
                long startBlockOffset = -1, blocksRun = 1;

                long blockNumber = 0;

                for (int bitmapPosition = 0; bitmapPosition < numberOfLongs; bitmapPosition++)
                {
                    var value = bitmap[bitmapPosition];

                    int bitPosition = 0;

                    while (bitPosition < 64)
                    {
                        if ((value & 1) != 0)
                        {
                            if (startBlockOffset != -1)
                            {
                                blocksRun++;
                            }
                            else
                            {
                                startBlockOffset = blockNumber;
                            }
                        }
                        else
                        {
                            if (startBlockOffset != -1)
                            {
                                // Converts block numbers back to bytes and clips the last range.
                                // Example: with 2048-byte blocks, driveLength 5000 and only block
                                // 2 set, the start is 4096 and the nominal length 2048 would end
                                // at 6144, so the length yielded is 904.
                                long startOffset = startBlockOffset << (int)log2blockSize;
                                long lengthOffset = blocksRun << (int)log2blockSize;

                                yield return new LannotoTuple<long, long>(
                                    startOffset,
                                    (startOffset + lengthOffset > driveLength) ?
                                        (driveLength - startOffset) : lengthOffset);

                                // Resetting both values lets the next set bit start a new run from
                                // scratch.
                                startBlockOffset = -1;
                                blocksRun = 1;
                            }
                        }

                        bitPosition++;
                        blockNumber++;
                        value >>= 1;
                    }
                }

                // A run still open after the last bit reaches the end of the bitmap, so it is
                // closed here with a length up to driveLength. Padding bits past the drive's last
                // block are never set, because entries are clipped to driveLength.
                if (startBlockOffset != -1)
                {
                    long startOffset = startBlockOffset << (int)log2blockSize;

                    yield return new LannotoTuple<long, long>(
                        startOffset,
                        driveLength - startOffset);
                }

                this.Log(methodName, "<<<<<<<<<<");
            } //End lock
        }

        /// <summary>
        /// Delete the closed changesets of a VM
        /// </summary>
        /// <param name="vmId"></param>
        public void DeleteOldChangeSets(string vmId)
        {
            // Deletes every Closed changeset on every drive of the VM and resets the validation
            // status of each such drive; changesets in any other state are kept. In the faulted
            // state nothing is done.
            if (FaultedState)
                return;

            // ValidateCbtForDrive calls this while already holding the lock. The re-entrant lock
            // lets that nested call go ahead on the same thread.
            lock (this.cbtChangeSetLock)
            {
                try
                {
                    LogChangesets("Logging changesets before Delete Changesets");
                    // The comparison below ignores case anyway, so lowercasing only changes what
                    // is logged.
                    vmId = vmId.ToLower();
                    foreach (KeyValuePair<string, CbtDriveInfo> kv in this.driveIndex)
                    {
                        // Every index entry is visited, because one VM can own several drives.
                        if (kv.Value.VmId.Equals(vmId, StringComparison.OrdinalIgnoreCase))
                        {
                            this.Log(MethodBase.GetCurrentMethod().Name,
                                "VmId: " + vmId +
                                " DrivePath: " + kv.Value.DrivePath);

                            this.Log(MethodBase.GetCurrentMethod().Name, "Loaded drive info");
                            this.Log(MethodBase.GetCurrentMethod().Name,
                                "Loaded IDs list with count = " + kv.Value.ChangeSets.Count);

                            // A drive with no changesets is skipped. Later drives of the same VM
                            // are still cleaned and reset.
                            if (kv.Value.ChangeSets.Count == 0)
                            {
                                this.Log(MethodBase.GetCurrentMethod().Name, "Found zero changesets");
                                continue;
                            }

                            foreach (CbtChangeSetInfo changeSet in kv.Value.ChangeSets)
                            {
                                if (changeSet.Status == CbtChangeSetInfo.State.Closed)
                                {
                                    var deleteEx = default(Exception);
                                    // A failed delete is logged together with its exception, and
                                    // the loop goes on with the next changeset. The deletion
                                    // message below is written in either case.
                                    if (!changeSet.Delete(out deleteEx))
                                    {
                                        this.Log(MethodBase.GetCurrentMethod().Name, "ERROR WHILE DELETING TRACKING FILE: " + changeSet.TrackingFile.FullPath, deleteEx);
                                    }
                                    this.Log(MethodBase.GetCurrentMethod().Name, "Deleted changeset: " + changeSet.Id);
                                }
                                else
                                {
                                    this.Log(MethodBase.GetCurrentMethod().Name, "Skipping non-closed changeset: " + changeSet.Id);
                                }
                            }

                            this.Log(MethodBase.GetCurrentMethod().Name, "RESETTING CBT TO AVAILABLE STATE");
                            // Runs for each drive of the VM that had at least one changeset, even
                            // when some of its deletes failed.
                            kv.Value.ResetValidationStatus();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception here sets FaultedState. The finally still logs the changeset
                    // state after the attempt.
                    FaultedState = true;
                    this.Log(MethodBase.GetCurrentMethod().Name, "EXCEPTION IN CBT CHANGESET PROVIDER", ex);
                }
                finally
                {
                    LogChangesets("Logging changesets after Delete Changesets");
                }
            } //End lock
        }

        /// <summary>
        /// Start a cbt snaphot for all virtual disks
        /// </summary>
        /// <param name="virtualDisksTracked"></param>
        /// <param name="rootPath"></param>
        /// <param name="startStopRefId"></param>
        /// <param name="openedChangeSets"></param>
        /// <returns></returns>
        public bool StartSnapshot(Dictionary<string, List<string>> virtualDisksTracked,
            string rootPath,
            out string startStopRefId,
            out Dictionary<string, KeyValuePair<string, string>> openedChangeSets)
        {
            // Opens one new changeset for each listed drive of each VM under a single reference
            // id. openedChangeSets maps each new changeset id to the drive's VmId and DrivePath.
            var methodName = MethodBase.GetCurrentMethod().Name;

            openedChangeSets = new Dictionary<string, KeyValuePair<string, string>> { };

            // The id is generated before the faulted check, so even when false is returned the
            // caller gets a fresh id and an empty dictionary.
            startStopRefId = "S-" + Guid.NewGuid();

            if (FaultedState)
                return false;

            lock (this.cbtChangeSetLock)
            {
                try
                {
                    LogChangesets("Logging changesets before StartSnapshot");
                    Log(methodName, ">>>>>>>>>>");
                    Log(methodName, "Starting snapshot [" + startStopRefId + "] ----->");

                    Log(methodName, "vmDiskPaths total: " + virtualDisksTracked.Count);

                    foreach (var kv in virtualDisksTracked)
                    {
                        Log(methodName, "VM ID = " + kv.Key);
                        var vmId = kv.Key.ToLower();
                        foreach (var drvPath in kv.Value)
                        {
                            Log(methodName, "Drive Path = " + drvPath);

                            // First throws when no index entry matches both the lowercased path
                            // and the lowercased VM id. That exception is caught below and sets
                            // FaultedState.
                            CbtDriveInfo driveObject = (from indexEntry in driveIndex
                                                        where indexEntry.Value.DrivePath == drvPath.ToLower() && indexEntry.Value.VmId == vmId
                                                        select indexEntry.Value).First();

                            Log(methodName, " Drive Id: " + driveObject.Id +
                                "; Vm Id: " + driveObject.VmId +
                                " DrivePath: " + driveObject.DrivePath);

                            // Only one snapshot may be open per drive. Starting again before
                            // StopSnapshot clears the flag throws and sets FaultedState.
                            if (driveObject.IsSnapshotOpen)
                            {
                                throw new Exception("Error: cannot start a snapshot on vm\\drive [" + driveObject.VmId + "\\" + driveObject.Id + "] as previous snapshot is still open");
                            }

                            // The flag is set before the changeset is created, so it stays true
                            // for this drive if anything below throws.
                            driveObject.IsSnapshotOpen = true;

                            Guid newGuid = Guid.NewGuid();
                            // Each changeset gets its own GUID, while startStopRefId ties together
                            // all changesets opened by this call. StopSnapshot later matches on
                            // that reference id.
                            CbtChangeSetInfo newCurrentChangeSet = new CbtChangeSetInfo(
                                newGuid.ToString(),
                                startStopRefId,
                                vmId,
                                driveObject.Id,
                                rootPath);

                            Log(methodName, "Creating new changeset " + startStopRefId + "\\" + newCurrentChangeSet.Id);
                            // The changeset is opened before it is added to the drive's list.
                            newCurrentChangeSet.Open();

                            driveObject.AddChangeSet(newCurrentChangeSet, logProvider);
                            Log(methodName, "IsChangeSetAvailableForWrite: " + driveObject.IsChangeSetAvailableForWrite);

                            // Dictionary.Add throws on a duplicate key; the keys here are fresh
                            // GUIDs.
                            openedChangeSets.Add(newCurrentChangeSet.Id, new KeyValuePair<string, string>(driveObject.VmId, driveObject.DrivePath));
                            Log(methodName, "Added changeset " + newCurrentChangeSet.Id + " for drive " + driveObject.Id + " drivepath: " + driveObject.DrivePath);
                        }
                    }

                    Log(methodName, "Starting snapshot [" + startStopRefId + "] <-----");
                    Log(methodName, "<<<<<<<<<<");

                    // When a later drive fails, changesets already opened for earlier drives stay
                    // open and stay listed in openedChangeSets, while the method returns false.
                    return true;
                }
                catch (Exception ex)
                {
                    FaultedState = true;
                    Log(methodName, "EXCEPTION IN CBT CHANGESET PROVIDER", ex);
                }
                finally
                {
                    LogChangesets("Logging changesets after StartSnapshot");
                }
            } //End lock
            return false;
        }

        /// <summary>
        /// Stops the cbt snapshot for all virtual disks
        /// </summary>
        /// <param name="startStopRefId"></param>
        /// <param name="closedChangeSets"></param>
        /// <returns></returns>
        public bool StopSnapshot(
            string startStopRefId,
            out Dictionary<string, KeyValuePair<string, string>> closedChangeSets)
        {
            // For each drive, closes the changeset that the drive's newest changeset points back
            // to, provided the newest one belongs to this reference id. It then clears
            // IsSnapshotOpen on every drive in the index.
            var methodName = MethodBase.GetCurrentMethod().Name;

            closedChangeSets = new Dictionary<string, KeyValuePair<string, string>> { };

            if (FaultedState)
                return false;

            lock (this.cbtChangeSetLock)
            {
                try
                {
                    LogChangesets("Logging changesets before StopSnapshot");
                    Log(methodName, ">>>>>>>>>>");
                    Log(methodName, "Stopping snapshot [" + startStopRefId + "] ----->");

                    // The out dictionary is replaced inside the try, so on failure the caller
                    // receives whatever was collected before the exception.
                    closedChangeSets = new Dictionary<string, KeyValuePair<string, string>>();

                    foreach (var kv in driveIndex)
                    {
                        Log(methodName, "Processing drive: " + kv.Key);

                        // Last throws for a drive with no changesets, which the catch below turns
                        // into FaultedState.
                        var lastOpenChangeset = kv.Value.ChangeSets.Last();

                        int closedChangesetCount = 0;
                        // Example: a drive holds A (Open, ref R1) and then B (Open, ref R2,
                        // PreviousChangeSetId A). StopSnapshot(R2) takes B as the newest, matches
                        // A and closes it, and B stays open.
                        foreach (var changeset in kv.Value.ChangeSets
                                                        .Where(changeset => changeset.StartStopRefId != startStopRefId &&
                                                                            changeset.Status == CbtChangeSetInfo.State.Open &&
                                                                            changeset.Id == lastOpenChangeset.PreviousChangeSetId))
                        {
                            // A match is closed only when the newest changeset was opened with
                            // this same reference id. Otherwise the call throws and sets
                            // FaultedState.
                            if (lastOpenChangeset.StartStopRefId != startStopRefId)
                            {
                                throw new Exception("Multiple open changesets");
                            }

                            closedChangesetCount = closedChangesetCount + 1;

                            Log(methodName, "Closing changeset [" + changeset.Id + "]");
                            kv.Value.CloseChangeSet(changeset, this.logProvider);
                            closedChangeSets.Add(changeset.Id, new KeyValuePair<string, string>(kv.Value.VmId, kv.Key));
                        }

                        // This check runs only after the matches are closed, so a second match is
                        // already closed when the exception is raised.
                        if (closedChangesetCount > 1)
                        {
                            throw new Exception("Multiple closed changesets");
                        }

                        // Cleared for every drive in the index, including drives where nothing
                        // matched.
                        kv.Value.IsSnapshotOpen = false;
                    }

                    Log(methodName, "Stopping snapshot [" + startStopRefId + "] <-----");
                    Log(methodName, "<<<<<<<<<<");

                    return true;
                }
                catch (Exception ex)
                {
                    FaultedState = true;
                    Log(methodName, "EXCEPTION IN CBT CHANGESET PROVIDER", ex);
                }
                finally
                {
                    LogChangesets("Logging changesets after StopSnapshot");
                }
            } //End lock
            return false;
        }

        /// <summary>
        /// Executes DT compare and logs accordingly
        /// </summary>
        /// <param name="job"></param>
        /// <param name="backupFile"></param>
        /// <param name="stealthModeDb"></param>
        public void CbtDtCompare(Job job, BackupFile backupFile, string stealthModeDb, IDataTransferProvider dtProvider, string tempFolder, string productVersion, IErrorReportProvider errorReportProvider)
        {
            // These two null checks throw to the caller. Everything after them is caught, logged,
            // and sets FaultedState.
            if (job == null)
            {
                throw new ArgumentNullException("job");
            }
            if (backupFile == null)
            {
                throw new ArgumentNullException("backupFile");
            }

            try //no point in exceptions here thrown, so catching all
            {
                var methodName = MethodBase.GetCurrentMethod().Name;
                
                int bitsNotSet = 0, bitsSet = 0;
                
                Log(methodName, ">>>>>>>>>>>>>>>>>>>>>>>>>>");
                Log(methodName, "VmId: " + job.VirtualMachineSystemId);
                Log(methodName, "VmName: " + job.VmName);
                Log(methodName, "Drive: " + backupFile.SourceFilePath);

                List<long> mismatches = null;
                // Besides the overall match, this returns the mismatched offsets and the counts of
                // set and clear bits through out parameters.
                var match = dtProvider.StealthModeCompare(stealthModeDb, out mismatches, out bitsSet, out bitsNotSet);
                int exceededZeroCount = 0;
                bool sendErrorReport = false;
                if (match)
                {
                    Log(methodName, "StealthMode comparison matches");
                }
                else
                {
                    Log(methodName, "StealthMode comparison does NOT match");

                    if (mismatches.Count > 0)
                    {
                        Log(methodName, "Processing mismatched offsets: " + mismatches);
                        // Reports the mismatches to the data transfer provider and receives
                        // exceededZeroCount, which is subtracted from bitsSet below.
                        dtProvider.ProcessDtCbtMismatch(mismatches, out exceededZeroCount);

                        //Fast forward the count reset
                        Log(methodName, "Last time exceeded report count = " + this.lastTimeExceededReportCount 
                            + " " + this.lastTimeExceededReportCount.ToLongTimeString());
                        // Starts a new window once 24 hours have passed since the recorded time.
                        // Example: a window started yesterday at 09:00 has expired by 10:00 today,
                        // so the count goes back to 0.
                        if (this.lastTimeExceededReportCount.AddHours(24) < DateTime.Now)
                        {
                            Log(methodName, "Resetting error report count");
                            this.errorReportCount = 0;
                        }
                        else
                        {
                            Log(methodName, "Already sent error report less than 24 hours ago");
                        }

                        // min 10 and 1 error report per day
                        if (((bitsSet - exceededZeroCount) > 10) && (this.errorReportCount < 1))
                        {
                            // An upload needs more than 10 set bits after subtracting
                            // exceededZeroCount, and no upload yet in the current window. Example:
                            // bitsSet 15 with exceededZeroCount 3 gives 12, which is enough;
                            // bitsSet 12 with 3 gives 9, which is not.
                            Log(methodName, "Enough mismatches to send error report: " + (bitsSet - exceededZeroCount));
                            sendErrorReport = true;
                        }
                        else
                        {
                            Log(methodName, "Not enough mismatches or too soon to send error report");
                        }
                    }
                    else
                    {
                        Log(methodName, "Error: List of mismatched offsets is empty");
                    }
                }

                // These defaults apply when the job has no BackupPreloadedConfig: no diagnostics
                // are submitted and no call home record is sent.
                bool sendErrorReports = false;
                bool submitDiagnosticData = false;

                string backupJobEmail = "";

                // The as cast gives null for any config that is not a BackupPreloadedConfig, and
                // that case is only logged.
                var preloadedConfig = job.PreloadedConfig as BackupPreloadedConfig;
                if (preloadedConfig == null)
                {
                    Log(methodName, "Error: job PreloadedConfig is null, unable to retrieve licenseKey and downloadId");
                }
                else
                {
                    sendErrorReports = preloadedConfig.SendAutoErrorReport;
                    submitDiagnosticData = preloadedConfig.SubmitDiagnosticData;

                    backupJobEmail = preloadedConfig.ContactDetails;

                    // Overwrites the shared product details that every later call home record
                    // carries.
                    cbtProductDetailsCallHomeInfo.LicenseKey = preloadedConfig.LicenseDetails.LicenseKey;
                    cbtProductDetailsCallHomeInfo.TrackingCode = preloadedConfig.DownloadId;
                }

                // Nothing is sent unless SubmitDiagnosticData is set, neither the diagnostic
                // upload nor the call home record.
                if (submitDiagnosticData)
                {
                    Log(methodName, "Submitting diagnostics");

                    if (sendErrorReport)
                    {
                        // The job's contact address wins over customerEmail. With neither one, no
                        // upload happens and the counter is not changed.
                        var email = !String.IsNullOrEmpty(backupJobEmail) ? backupJobEmail : customerEmail;
                        Log(methodName, "Uploading report to " + email);
                        if (!String.IsNullOrEmpty(email))
                        {
                            // The last argument is the negation of SendAutoErrorReport. The call
                            // is started without waiting for it, and the counter is updated right
                            // away.
                            errorReportProvider.CreateAndUploadDiagnosticReportAsync(productVersion, email,
                                                                                               job.VmName, !sendErrorReports);
                            Log(methodName, "Uploading report triggered. Error report count = " + this.errorReportCount + ", Max reports per day = " + 1);
                            // The counter always goes up, but the window restarts only when the
                            // previous one has expired. Example: the first upload sets the count
                            // to 1 and the window start to now, so a mismatch one hour later sees
                            // count 1 with no reset and does not upload.
                            if (++this.errorReportCount >= 1 && this.lastTimeExceededReportCount.AddHours(24) < DateTime.Now)
                            {
                                Log(methodName, "Setting last exceeded time");
                                this.lastTimeExceededReportCount = DateTime.Now;
                            }
                            Log(methodName, "Done.");
                        }
                    }

                    // On a mismatch, DriveHardwareInfo starts with the number of clear bits, and
                    // CallHomeLogic appends hardware details after it. The VM and host name fields
                    // are sent empty.
                    var jobDtCallHomeInfo = new CbtJobDetailsCallHomeInfo
                            {
                                Match = match,
                                DrivePath = backupFile.SourceFilePath,
                                VirtualMachineSystemId = job.VirtualMachineDbId,
                                VirtualMachineName = "",
                                MismatchedOffsetsCount = bitsSet,
                                HostId = job.HostId,
                                HostName = "",
                                CustomerEmail = !String.IsNullOrEmpty(backupJobEmail) ? backupJobEmail : customerEmail,
                                DriverVersionInfo = driverVersionInfo,
                                Reason = "Available", 
                                DateTime = job.OperationTime.ToString("yyyy/MM/dd HH:mm:ss"),
                                FromChangeSetId = backupFile.PreviousChangeId,
                                MismatchedOffsetsOneBitCount = exceededZeroCount,
                                DriveHardwareInfo = match ? "" : "|Total matches: " + bitsNotSet + "|"
                            };

                    CallHomeLogic(cbtProductDetailsCallHomeInfo, jobDtCallHomeInfo);
                    
                    Log(methodName, "<<<<<<<<<<<<<<<<<<<<<<<<<<");
                }
            }
            catch (Exception ex)
            {
                FaultedState = true;
                Log(MethodBase.GetCurrentMethod().Name, "EXCEPTION IN CBT CHANGESET PROVIDER", ex);
            }
        }

        /// <summary>
        /// Send CBT call home notification for backup file
        /// </summary>
        /// <param name="job"></param>
        /// <param name="backupFile"></param>
        /// <param name="reason"></param>
        public void CbtSendNotification(Job job, BackupFile backupFile, string reason)
        {
            // Sends a call home record for a backup file without any comparison. Match is always
            // false here, so CallHomeLogic always gathers hardware details before sending.
            if (job == null)
            {
                throw new ArgumentNullException("job");
            }
            if (backupFile == null)
            {
                throw new ArgumentNullException("backupFile");
            }

            try
            {
                var methodName = MethodBase.GetCurrentMethod().Name;

                bool submitDiagnosticData = false;
                string backupJobEmail = "";

                // Same config handling as CbtDtCompare: a missing config is only logged, and
                // nothing is sent afterwards.
                var preloadedConfig = job.PreloadedConfig as BackupPreloadedConfig;
                if (preloadedConfig == null)
                {
                    Log(methodName, "Error: job PreloadedConfig is null, unable to retrieve licenseKey and downloadId");
                }
                else
                {
                    submitDiagnosticData = preloadedConfig.SubmitDiagnosticData;
                    backupJobEmail = preloadedConfig.ContactDetails;

                    cbtProductDetailsCallHomeInfo.LicenseKey = preloadedConfig.LicenseDetails.LicenseKey;
                    cbtProductDetailsCallHomeInfo.TrackingCode = preloadedConfig.DownloadId;
                }

                if (submitDiagnosticData)
                {
                    // Reason falls back to backupFile.CbtStatus only for an empty string; a null
                    // reason is sent as null.
                    var jobCallHomeInfo = new CbtJobDetailsCallHomeInfo
                    {
                        Match = false,
                        DrivePath = backupFile.SourceFilePath,
                        VirtualMachineSystemId = job.VirtualMachineDbId,
                        VirtualMachineName = "",
                        MismatchedOffsetsCount = 0,
                        HostId = job.HostId,
                        HostName = "",
                        CustomerEmail = !String.IsNullOrEmpty(backupJobEmail) ? backupJobEmail : customerEmail,
                        DriverVersionInfo = driverVersionInfo,
                        Reason = reason == "" ? backupFile.CbtStatus.ToString() : reason, 
                        DateTime = job.OperationTime.ToString("yyyy/MM/dd HH:mm:ss"),
                        FromChangeSetId = backupFile.PreviousChangeId
                    };

                    CallHomeLogic(cbtProductDetailsCallHomeInfo, jobCallHomeInfo);

                    Log(MethodBase.GetCurrentMethod().Name, "<<<<<<<<<<<<<<<<<<<<<<<<<<");
                }
            }
            catch (Exception ex)
            {
                // As in CbtDtCompare, an exception in reporting sets FaultedState, which also
                // blocks later snapshot and validation calls.
                FaultedState = true;
                Log(MethodBase.GetCurrentMethod().Name, "EXCEPTION IN CBT CHANGESET PROVIDER", ex);
            }
        }

        /// <summary>
        /// Validates CBT status for drive
        /// </summary>
        /// <param name="vmId"></param>
        /// <param name="drivePath"></param>
        /// <returns></returns>
        public bool ValidateCbtForDrive(
            string vmId,
            string drivePath,
            string previousChangesetId,
            DateTime lastPoweredOnTime,
            string uptimeOverrideFile,
            out ValidationStatus reason)
        {
            // Decides whether tracking since previousChangesetId can be used for this drive. The
            // checks run in a fixed order and the first failure decides the reason. Most failures
            // also call DeleteOldChangeSets for the VM, but an unknown changeset and a deleted one
            // return without deleting.
            var methodName = MethodBase.GetCurrentMethod().Name;

            // GenericError is what callers see in the faulted state and for any exception that is
            // not preceded by a more specific assignment.
            reason = ValidationStatus.GenericError;

            if (FaultedState)
                return false;

            // Only the path is lowercased here; DeleteOldChangeSets lowercases vmId itself.
            drivePath = drivePath.ToLower();
            this.Log(methodName, "vmId: " + vmId + ", drivePath: " + drivePath);

            try
            {
                // The lock sits inside the try, so an exception thrown by a check releases the
                // lock before the catch runs.
                lock (this.cbtChangeSetLock)
                {
                    #region Checking for basic errors somewhere in the middle

                    Log(methodName, "Checking validity for previous changeset: " + previousChangesetId);

                    // The changeset is looked up by exact id among the drive's changesets.
                    CbtChangeSetInfo validateChangeset = driveIndex[drivePath].ChangeSets.FirstOrDefault(cs => cs.Id == previousChangesetId);
                    if (validateChangeset == null) 
                    {
                        this.Log(methodName, "Changeset is unavailable");
                        reason = ValidationStatus.ChangeSetUnavailable;
                        return false;
                    }

                    // make sure changeset is closed
                    if (validateChangeset.Status != CbtChangeSetInfo.State.Closed && validateChangeset.Status != CbtChangeSetInfo.State.Deleted)
                    {
                        // Both Closed and Deleted pass this check. A deleted changeset is only
                        // reported near the end, so an earlier check can still return a different
                        // reason and delete the VM's changesets.
                        reason = ValidationStatus.GenericError;
                        throw new Exception("Attempting CBT validation with a non-closed changeset: State = " + validateChangeset.Status);
                    }

                    // checks for heartbeat
                    if (Helpers.CbtHeartBeatTimer.HeartBeatsNotDetected)
                    {
                        // The reason is set before the throw, and the catch does not overwrite it,
                        // so callers see FilterNotExecuted.
                        reason = ValidationStatus.FilterNotExecuted;
                        throw new Exception("Driver heartbeat not detected");
                    }
                    #endregion

                    #region System time changed 
                    // The flag lives on the heartbeat timer and is shared. It is reset after
                    // deleting, so the change is acted on once.
                    if (Helpers.CbtHeartBeatTimer.SystemTimeChanged)
                    {
                        Log(methodName, "System time changed detected");
                        reason = ValidationStatus.SystemTimeChanged;
                        DeleteOldChangeSets(vmId);
                        Helpers.CbtHeartBeatTimer.ResetSystemTimeChangeFlag();
                        return false;
                    }
                    #endregion

                    #region Checking for uptime variation

                    bool vmIsOff;
                    // CheckForUptimeVariation returns true when the uptime test fails, so match
                    // being true means a failure here. It also reports whether the VM process was
                    // off.
                    var match = CheckForUptimeVariation(previousChangesetId, vmId, drivePath, lastPoweredOnTime, out vmIsOff);

                    // An existing override file ignores the uptime result, but vmIsOff from the
                    // check is still used by the empty changeset test below.
                    if (FileOp.Exists(uptimeOverrideFile))
                    {
                        Log(methodName, "OVERRIDE UPTIME FILE EXISTS: " + uptimeOverrideFile);
                    }
                    else if (match)
                    {
                        reason = vmIsOff ? ValidationStatus.VmIsOffOrdCreated : ValidationStatus.VmUptimeChanged;
                        Log(methodName, "Uptime condition not met: " + reason);
                        DeleteOldChangeSets(vmId);
                        return false;
                    }
                    #endregion
                    
                    #region Checking for empty changesets
                    // The empty changeset test runs only while the VM is running.
                    if (!vmIsOff && CheckIfDriveHasEmptyClosedChangesets(drivePath))
                    {
                        reason = ValidationStatus.VmIsOnButEmptyClosedChangesets;
                        Log(methodName, "VM is on BUT there are empty changeset(s): " + reason);
                        DeleteOldChangeSets(vmId);
                        return false;

                    }
                    #endregion

                    #region Checking changesets on a drive that is part of a CSV

                    // CheckForCsvRedirectedAccess also returns true when it hits an exception, so
                    // a failed check ends up here as CsvedUnsupportedSettings.
                    if (CheckForCsvRedirectedAccess(previousChangesetId, drivePath))
                    {
                        Log(methodName, "CSV redirected access was turned on during changeset lifetime");
                        reason = ValidationStatus.CsvedUnsupportedSettings;
                        DeleteOldChangeSets(vmId);
                        return false;
                    }

                    #endregion

                    #region Check to see if the vm is a Replica destination & delete only

                    // A replica destination always fails validation, and its closed changesets are
                    // deleted.
                    if (hostEnvironmentProvider.IsVmReplicaDestination(vmId))
                    {
                        Log(methodName, "VM is a replica destination");
                        reason = ValidationStatus.VmIsReplicaDestination;
                        DeleteOldChangeSets(vmId);
                        return false;
                    }
                    #endregion

                    #region Checking drive status

                    // Any status other than Available that is recorded on the drive is passed back
                    // as the reason.
                    if (driveIndex[drivePath].CbtValidationStatus != ValidationStatus.Available)
                    {
                        reason = driveIndex[drivePath].CbtValidationStatus;
                        Log(methodName, "CBT status of drive is: " + reason);
                        DeleteOldChangeSets(vmId);
                        return false;
                    }
                    #endregion

                    // The only late failure that does not delete changesets; the changeset is
                    // already gone.
                    if (validateChangeset.Status == CbtChangeSetInfo.State.Deleted)
                    {
                        this.Log(methodName, "Changeset is deleted");
                        reason = ValidationStatus.ChangeSetDeleted;
                        return false;
                    }

                    // The TimeSpan arguments are days, hours, minutes and seconds, so this is 8
                    // days. Example: a changeset started 9 days ago is reported as ChangeSetTooOld
                    // after the VM's changesets are deleted.
                    if (DateTime.Now - validateChangeset.StartDateTime > new TimeSpan(8, 0, 0, 0))
                    {
                        Log(methodName, "Changeset is older than 8 days (started on " + validateChangeset.StartDateTime + ") - resetting");
                        DeleteOldChangeSets(vmId);
                        reason = ValidationStatus.ChangeSetTooOld;
                        return false;
                    }
                    
                    reason = ValidationStatus.Available;
                    return true;
                } //End lock
            }
            catch (Exception ex)
            {
                // An exception from any check sets FaultedState and falls through to return false.
                FaultedState = true;
                Log(MethodBase.GetCurrentMethod().Name, "EXCEPTION IN CBT CHANGESET PROVIDER", ex);
            }
            finally
            {
                // Runs on every path, including the early returns inside the lock, so the final
                // reason is always logged.
                this.Log(methodName, "Returning reason = " + reason);
            }
            return false;
        }

        #region Event checking helpers

        /// <summary>
        /// Helper method that checks for specific events on the eventlog indicating 'redirected' CSV IO events
        /// </summary>
        /// <param name="previousChangesetId"></param>
        /// <param name="drivePath"></param>
        /// <returns></returns>
        private bool CheckForCsvRedirectedAccess(string previousChangesetId, string drivePath)
        {
            // Returns true when the drive's tracking may be affected by CSV redirected access. It
            // returns false when the drive is not clustered, when the OS is older than Windows
            // Server 2012, or when no check fires. Any exception, including an unknown drive or
            // changeset, returns true.
            var methodName = MethodBase.GetCurrentMethod().Name;
            
            try
            {
                this.Log(methodName, "previousChangesetId: " + previousChangesetId + ", drivePath: " + drivePath);

                CbtDriveInfo drive;
                if (!driveIndex.TryGetValue(drivePath, out drive))
                {
                    this.Log(methodName, "Drive not found in driveIndex: " + drivePath);
                    throw new Exception(methodName + " - Drive not found in driveIndex: " + drivePath);
                }

                // Only clustered drives are checked; all other drive path types pass at once.
                if (drive.DrivePathType != CbtTrackingPath.Type.Clustered)
                {
                    this.Log(methodName, "Drive is not on a CSV, no need to check for redirected access");
                    return false;
                }

                this.Log(methodName, "Drive is on a CSV, checking for redirected access");

                HostOperatingSystemType currentOs = hostEnvironmentProvider.GetOperatingSystem(null);
                // This comparison relies on HostOperatingSystemType values being ordered so that
                // older versions compare lower.
                if (currentOs < HostOperatingSystemType.WindowsServer2012)
                {
                    this.Log(methodName, "Current OS does not support redirected/block-redirected access");
                    return false;
                }

                this.Log(methodName, "Current OS supports redirected/block-redirected access");

                // The changeset's start time determines the span in which events are searched.
                CbtChangeSetInfo previousChangeset = drive.ChangeSets.FirstOrDefault(cs => cs.Id == previousChangesetId);
                if (previousChangeset == null)
                {
                    throw new Exception(methodName + " - ChangeSet is null, changeSetId: " + previousChangesetId);
                }

                // The lifetime in whole seconds is passed with each event id to CsvHelper. The ids
                // are tried one after another, and the first one found returns true, so later ids
                // are not searched.
                int changesetLifetimeSeconds = Convert.ToInt32((DateTime.Now - previousChangeset.StartDateTime).TotalSeconds);
                this.Log(methodName, "changeSet lifetime: " + changesetLifetimeSeconds);

                //
                // Checking Windows Eventlogs
                //

                if (CsvHelper.CheckForRedirectedIoEvent("5121", drive.DrivePath, changesetLifetimeSeconds, 10800, hostEnvironmentProvider, this.logProvider))
                {
                    this.Log(methodName, "Event 5121 detected");
                    return true; //true drive is being (block) redirected. CBT is also tangled, as we speak!
                }
                if (CsvHelper.CheckForRedirectedIoEvent("5125", drive.DrivePath, changesetLifetimeSeconds, 10800, hostEnvironmentProvider, this.logProvider))
                {
                    this.Log(methodName, "Event 5125 detected");
                    return true; //true drive is being (block) redirected. CBT is also tangled, as we speak!
                }
                if (CsvHelper.CheckForRedirectedIoEvent("5126", drive.DrivePath, changesetLifetimeSeconds, 10800, hostEnvironmentProvider, this.logProvider))
                {
                    this.Log(methodName, "Event 5126 detected");
                    return true; //true drive is being (block) redirected. CBT is also tangled, as we speak!
                }

                if (CsvHelper.CheckForRedirectedIoEvent("5136", drive.DrivePath, changesetLifetimeSeconds, 10800, hostEnvironmentProvider, this.logProvider))
                {
                    this.Log(methodName, "Event 5136 detected");
                    return true; //true drive is being (block) redirected. CBT is also tangled, as we speak!
                }
                if (CsvHelper.CheckForRedirectedIoEvent("5142", drive.DrivePath, changesetLifetimeSeconds, 10800, hostEnvironmentProvider, this.logProvider))
                {
                    this.Log(methodName, "Event 5142 detected");
                    return true; //true drive is being (block) redirected. CBT is also tangled, as we speak!
                }

                // The PowerShell setting check runs only on Windows Server 2012 R2; every other
                // supported version stops after the event log checks.
                if (currentOs != HostOperatingSystemType.WindowsServer2012R2)
                {
                    this.Log(methodName, "PS cmdlet not supported on non-Windows2012 R2 OS, not running checks");
                    return false;
                }

                this.Log(methodName, "Checking for redirected or block redirected IO on Windows2012 R2 OS using PS cmdlet");

                if (CsvHelper.CheckCsvRedirectedSettings(drive.DrivePath, this.logProvider))
                {
                    this.Log(methodName, "Redirected or block redirected IO is turned on, checks failed");
                    return true;
                }

                this.Log(methodName, "Redirected or block redirected IO is turned off, checks passed");
            }
            catch (Exception ex)
            {
                this.Log(methodName, "EXCEPTION: drivePath: " + drivePath + ", changeSetId " + previousChangesetId, ex);
                // Returning true on an exception makes validation fail with
                // CsvedUnsupportedSettings.
                return true; // Acknowledge failure
            }
            return false;
        }
        
        /// <summary>
        /// Compare the uptime of vm process to see if above the threshold
        /// </summary>
        /// <param name="changeSetId"></param>
        /// <param name="vmId"></param>
        /// <param name="drivePath"></param>
        /// <param name="lastPoweredOnTime"></param>
        /// <param name="vmIsOff"></param>
        /// <returns></returns>
        private bool CheckForUptimeVariation(string changeSetId, string vmId, string drivePath, DateTime lastPoweredOnTime, out bool vmIsOff)
        {
            // Returns true when the uptime test fails and false when it passes, and sets vmIsOff
            // when the VM process reports zero uptime. Any exception, including an unknown
            // changeset id, returns true.
            vmIsOff = false;

            try
            {
                this.Log("CheckForUptimeVariation", "vmId: " + vmId);
                this.Log("CheckForUptimeVariation", "fromChangeSetId: " + changeSetId);
                
                // A zero uptime is the only signal used to treat the VM as off.
                long uptimeSeconds = Convert.ToInt64(hostEnvironmentProvider.GetVmProcessUptime(vmId).TotalSeconds);
                this.Log("CheckForUptimeVariation", "vmId process uptime: " + uptimeSeconds);

                // changeset
                CbtChangeSetInfo changeSet = driveIndex[drivePath].ChangeSets.FirstOrDefault(cs => cs.Id == changeSetId);
                if (changeSet == null)
                {
                    throw new Exception("CheckForUptimeVariation - ChangeSet is null, changeSetId: " + changeSetId);
                }

                if (uptimeSeconds == 0) //VM is OFF
                {
                    vmIsOff = true;

                    // For an off VM, the last recorded state change is used in place of process
                    // uptime, with lastPoweredOnTime passed along to the table.
                    DateTime initialBackupTime = this.vmPoweredStates.GetLastStateChangeForVm(vmId, lastPoweredOnTime);
                    this.Log("CheckForUptimeVariation", "initialBackupTime: " + initialBackupTime.ToString("yyyy/MM/dd HH:mm:ss"));

                    DateTime changeSetStartDateTime = changeSet.StartDateTime;
                    this.Log("CheckForUptimeVariation", "changeSetStartDateTime: " + changeSetStartDateTime.ToString("yyyy/MM/dd HH:mm:ss"));

                    // The recorded time must lie more than 24 hours before the changeset started.
                    // Example: a changeset started at 10:00 on day 5 gives 10:00 on day 4; a time
                    // on day 3 passes, and 12:00 on day 4 fails.
                    DateTime compareAgainst = changeSetStartDateTime - new TimeSpan(24, 0, 0);
                    this.Log("CheckForUptimeVariation", "compareAgainst: " + compareAgainst.ToString("yyyy/MM/dd HH:mm:ss"));

                    if (initialBackupTime.CompareTo(compareAgainst) < 0)
                    {
                        this.Log("CheckForUptimeVariation", "Uptime variation tests successful");
                        return false;
                    }
                    this.Log("CheckForUptimeVariation", "Uptime variation tests failed");
                    return true;
                }

                // remember when the VM was checked for when running
                // so that if we later find that is off, we calculate this start date correctly
                this.vmPoweredStates.RemoveVmFromTable(vmId);

                // Despite its name, this holds whole seconds since the changeset started. Just
                // before it, the VM's entry is removed from the power state table, because the VM
                // is running.
                long changeSetLifetimeMs = Convert.ToInt64((DateTime.Now - changeSet.StartDateTime).TotalSeconds);

                int safetyBufferSeconds = 4500;

                this.Log("CheckForUptimeVariation", "Using safetybuffer (seconds): " + safetyBufferSeconds);
                this.Log("CheckForUptimeVariation", "changeSet lifetime: " + changeSetLifetimeMs);

                // The VM process must have been running at least 4500 seconds before the changeset
                // started. Example: uptime 10000 and lifetime 5000 leave 5000, which passes;
                // uptime 8000 and lifetime 5000 leave 3000, which fails.
                if ((uptimeSeconds - changeSetLifetimeMs) < safetyBufferSeconds)
                {
                    this.Log("CheckForUptimeVariation", "Uptime variation tests failed");
                    return true;
                }

                this.Log("CheckForUptimeVariation", "Uptime variation tests successful");
                return false;
            }
            catch (Exception ex)
            {
                this.Log("CheckForUptimeVariation", "EXCEPTION: vmId " + vmId + ", changeSetId " + changeSetId, ex);
                // An exception counts as a failed test.
                return true;
            }
        }

        /// <summary>
        /// Checks if the drive has any closed empty changesets
        /// </summary>
        /// <param name="drivePath"></param>
        /// <returns></returns>
        private bool CheckIfDriveHasEmptyClosedChangesets(string drivePath)
        {
            // This check is outside the try, so it reaches the caller; ValidateCbtForDrive catches
            // it and sets FaultedState.
            if (String.IsNullOrEmpty(drivePath))
            {
                throw new ArgumentException("drivePath is null or empty");
            }

            var methodName = MethodBase.GetCurrentMethod().Name;

            try
            {
                drivePath = drivePath.ToLower();
                this.Log(methodName, "DrivePath: " + drivePath);

                // A null drive entry throws inside the try and is therefore reported as true.
                CbtDriveInfo driveObject = driveIndex[drivePath];
                this.Log(methodName, "Loaded drive info");

                if (driveObject == null)
                {
                    throw new Exception("Drive Id not found");
                }

                // Only Closed changesets are examined, and the first empty one found returns true.
                foreach (var changeset in driveObject.ChangeSets)
                {
                    var changesetID = changeset.Id;
                    var changesetPath = changeset.FullPath;
                    var status = changeset.Status;

                    if (status != CbtChangeSetInfo.State.Closed)
                    {
                        this.Log(methodName, "Changeset " + changesetID + " cannot be checked for size because its status is " +
                                status + "(" + changesetPath + "\\" + changesetID + ")");
                        continue;
                    }

                    // A changeset whose main rule recorded nothing counts as empty, whatever files
                    // it has.
                    if (changeset.MainRuleEmpty())
                    {
                        this.Log(methodName, "Found an closed changeset with main rule having caught zero events, returning true");
                        return true;
                    }

                    // File sizes are checked only when the changeset reports changes. Example: a
                    // count of 5 with one zero-length .cbt file counts as empty; a count of 0
                    // skips the file check.
                    if (changeset.TotalChangeCount() > 0)
                    {
                        // since changeset is closed, get list of cbt files
                        string searchPattern = changesetID + ".*.cbt";
                        var changesetCbtFiles = new List<string>(FolderSearch.GetFilePattern(changesetPath, searchPattern));

                        this.Log(methodName,
                            "ChangeSet " +
                            changesetID + ", total cbt files: " + changesetCbtFiles.Count);

                        foreach (var changesetFilePath in changesetCbtFiles)
                        {
                            var cbtFile = new FileInfo(changesetFilePath);
                            this.Log(methodName,
                                "Changeset file: " + changesetFilePath + " has size: " + cbtFile.Length + " (" + changesetPath + "\\" + changesetID + ")");

                            if (cbtFile.Length == 0)
                            {
                                this.Log(methodName, "Found an empty closed changeset, returning true");
                                return true;
                            }
                        }
                    }
                }

                this.Log(methodName, "No empty closed changesets found, returning false");
            }
            catch (Exception ex)
            {
                this.Log(methodName, "Exception: " + ex.Message);
                this.Log(methodName, "Returning true as precaution");
                // Any failure counts as finding an empty changeset, so validation fails with
                // VmIsOnButEmptyClosedChangesets.
                return true; //return true as a precaution
            }

            return false;
        }

        #endregion Event checking helpers

        #region Private Helper methods

        /// <summary>
        /// Adds host hardware details to the job record only when Match is false, and then always
        /// tries to send the record. Errors in either step are logged and not rethrown.
        /// </summary>
        private void CallHomeLogic(CbtProductDetailsCallHomeInfo productDetailsCallHome,
                                   CbtJobDetailsCallHomeInfo jobDetailsCallHome)
        {
            if (!jobDetailsCallHome.Match) //Check if we wanna send call home or not
            { 
                try
                {
                    var methodName = MethodBase.GetCurrentMethod().Name;

                    Log(methodName, "Retrieving DriveHardwareInfo...");
                    // GetPathRoot gives the root of the drive path, for example C:\ for
                    // C:\vms\disk.vhdx, and that root is what the hardware query receives.
                    var driveLetter = Path.GetPathRoot(jobDetailsCallHome.DrivePath);
                    string driveHardwareInfo = this.hostEnvironmentProvider.GetDriveHardwareInfo(driveLetter);
                    Log(methodName, "DriveHardwareInfo: " + driveHardwareInfo);

                    Log(methodName, "Retrieving MemoryHardwareInfo...");
                    string memoryHardwareInfo = "|Memory:" + this.hostEnvironmentProvider.GetMemoryHardwareInfo();
                    Log(methodName, "MemoryHardwareInfo: " + memoryHardwareInfo);

                    driveHardwareInfo += memoryHardwareInfo;
                    // The cap applies to the drive and memory text only. It is appended to any
                    // text already in the record afterwards, so the final field can be longer than
                    // 1000 characters.
                    if (driveHardwareInfo.Length > 1000) //Limit drive hardware info string to < 1000 chars
                        driveHardwareInfo = driveHardwareInfo.Substring(0, 1000);

                    // Appended rather than assigned, so the match total that CbtDtCompare puts
                    // first is kept.
                    jobDetailsCallHome.DriveHardwareInfo += driveHardwareInfo;
                }
                catch (Exception ex)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Exception when retrieving drivehardwareinfo", ex);
                }
            }

            //Always send the report back
            try
            {
                Log(MethodBase.GetCurrentMethod().Name, "Sending cbt report...");
                // A failed send is logged and swallowed, so reporting never sets FaultedState from
                // here.
                CbtReporter.SendCbtCallHome(licensingProvider, logProvider, productDetailsCallHome, jobDetailsCallHome);
                Log(MethodBase.GetCurrentMethod().Name, "Sending cbt report...done");
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "EXCEPTION when sending cbt report", ex);
            }

            Log(MethodBase.GetCurrentMethod().Name, "<<<<<<<<<<");
        }

        #endregion Private Helper methods
    }
}
