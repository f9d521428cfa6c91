/*
 * Builds and queries an in-memory index of an NTFS volume's files and uses it to work out which
 * byte ranges of the disk a file-level backup must copy. It also answers per-file questions for
 * browsing and restore. ScanDisks or LoadFromFile fills the shared dataClusters pointer, and the
 * query methods dereference it. FreeDataClusters releases that pointer before each reload and on
 * dispose. GetIncludedFileRanges turns the backup rules into folder lists with InitFolderLists,
 * then walks every indexed file through IncludedFolderInfo.ShouldAddFile and the stream checks,
 * recording mapping-pair ranges keyed by byte offset. Lookups by file reference number pass
 * through a one-entry cache, lastUsedFile, which is cleared whenever the index is freed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing.Sources;
using Lannoto.WindowsAgent.Common;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Contracts.Data.Controllers;
using Lannoto.WindowsAgent.Contracts.Interfaces;
using Lannoto.WindowsAgent.Resources.Strings;

namespace Lannoto.WindowsAgent.Providers.NTFSParser
{
    /// <summary>
    /// Implements INtfsParser over an unmanaged index. The class is unsafe because index, file,
    /// filename and stream records are reached through raw pointers, and those pointers only stay
    /// meaningful until FreeDataClusters runs or a new scan or load replaces the index.
    /// </summary>
    public unsafe class NtfsParserProvider : INtfsParser, IDisposable
    {
        /// <summary>
        /// Set to true only after ScanDisks succeeds. It tells FreeDataClusters to release the
        /// index through NtfsParserHelper.FreeDataClusters. An index read by LoadFromFile keeps
        /// this false and is released by emptying loadPool instead.
        /// </summary>
        private bool isDllDataClusters;

        /// <summary>
        /// Pool handed to DBHelper.LoadDataClusters when a catalogue is read. It is emptied in
        /// FreeDataClusters, and also in LoadFromFile when the load leaves no index behind.
        /// </summary>
        private readonly PoolHelper loadPool = new PoolHelper();

        /// <summary>
        /// Byte offset that GetDataStreamRanges adds to every cluster position. Only a successful
        /// LoadFromFile assigns it, so after ScanDisks it keeps whatever value it already had.
        /// </summary>
        private long volumeStartOffset = 0;
        /// <summary>
        /// These two receive the volume name and allocation limit that are stored in a loaded
        /// catalogue, through the out parameters of DBHelper.LoadDataClusters.
        /// </summary>
        private string dataClusterVolumeName = null;
        private ulong dataClusterAllocationLimit = 0;

        /// <summary>
        /// Root of the parsed index. It is null until ScanDisks or LoadFromFile runs. Version,
        /// Type, ErrorCount and the helper's log list are read from it, and GetNtfsIndex leads to
        /// the file table.
        /// </summary>
        private NtfsParserHelper.Index* dataClusters = null;
        /// <summary>
        /// One-entry cache used by FindFileFromFileReferenceNumber. It points into the memory owned
        /// by dataClusters, so FreeDataClusters must reset it together with dataClusters.
        /// </summary>
        private NtfsParserHelper.NtfsFile* lastUsedFile = null;

        /// <summary>
        /// Passed as given to NtfsParserHelper.GetDataClusters and FreeDataClusters. The limit is
        /// used only for scanning.
        /// </summary>
        private readonly bool debug;
        private readonly ulong allocationLimit;
        private readonly ITraceSource log;

        /// <summary>
        /// When no logger is supplied, a TraceSource is created, so the log field is never null in
        /// the other methods.
        /// </summary>
        public NtfsParserProvider(ITraceSource logger = null)
        {
            isDllDataClusters = false;
            log = logger ?? new TraceSource(string.Empty, true);
        }

        #region public methods

        /// <summary>
        /// Result codes for fixing the update sequence of an NTFS file record. Success is 0, and
        /// the other values are numbered explicitly so each keeps a fixed integer.
        /// </summary>
        public enum FixNtfsFileRecordUpdateSequenceResult
        {
            Success = 0,
            NotFile = 1,
            BadAccess = 2,
            NoMatch = 3,
            InvalidBuffer = 4,
        };


        #endregion

        #region Private methods

        /// <summary>
        /// Uses reflection to look for the first public field of NtfsParserHelper.LogType whose
        /// value, cast to uint, equals the given code, and returns that field's name. Returns null
        /// when no field matches. Used to label error entries in the helper log.
        /// </summary>
        private string ConvertToLogTypeName(uint value)
        {
            foreach (System.Reflection.FieldInfo field in typeof(NtfsParserHelper.LogType).GetFields())
            {
                if ((uint)field.GetValue(null) == value)
                {
                    return field.Name;
                }
            }

            return null;
        }

        /// <summary>
        /// Copies the helper's own log, a linked list hanging off dataClusters, into the trace
        /// source inside a named region. Does nothing when no index is loaded. Both scan and load
        /// call it before checking ErrorCount, so failures are logged first.
        /// </summary>
        private void LogDataClusterResults()
        {
            if (dataClusters == null)
            {
                return;
            }

            ErrorHelper.StartRegion(log, "NTFS Parser Helper", this);
            // The loop variable is also named log and hides the field inside the loop, which is
            // why the body calls this.log. Outside the loop, on the region calls, log still refers
            // to the field.
            for (var log = dataClusters->LogItemStart; log != null; log = log->Next)
            {
                if (log->Type == (uint)NtfsParserHelper.LogType.Info)
                {
                    this.log.Info(log->GetMessageAsString(), this);
                }
                else if (log->Type == (uint)NtfsParserHelper.LogType.Warning)
                {
                    this.log.Warn(log->GetMessageAsString(), this);
                }
                else
                {
                    // Any type other than Info or Warning is logged as an error and prefixed with
                    // its type name. If ConvertToLogTypeName finds no name, the null concatenates
                    // as an empty string, leaving just ", message".
                    this.log.Error(ConvertToLogTypeName(log->Type) + ", " + log->GetMessageAsString(), this);
                }
            }
            ErrorHelper.EndRegion(log, "NTFS Parser Helper", this);
        }

        #region Directory methods

        /// <summary>
        /// Returns true as soon as any list contains the given reference number as a directory. An
        /// empty list of lists gives false.
        /// </summary>
        private bool IsFileInAnyDirectoryList(UInt64 parentFrn, List<NtfsParserHelper.DirectoryList> directoryLists)
        {
            foreach (NtfsParserHelper.DirectoryList directory in directoryLists)
            {
                if (directory.FindDirectoryFromFileReferenceNumber(parentFrn) != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Turns the backup rules into IncludedFolderInfo entries for this volume and returns how
        /// many ancestor folders were flagged along the way. Runs in two passes because the root
        /// rule's wildcards must be known, through the ref list, before the per-folder rules are
        /// built. A null rule list yields 0 and adds nothing.
        /// </summary>
        private UInt64 InitFolderLists(VolumeInfo volumeInfo, List<FlrBackupInfo> flrBackupInfoList, List<IncludedFolderInfo> globalIncludedFolderInfoList, ref List<string> globalExcludedFileExtList)
        {
            UInt64 extraFiles = 0;
            NtfsParserHelper.NtfsIndex* ntfsIndex = dataClusters->GetNtfsIndex();

            if (flrBackupInfoList != null)
            {
                // do a first pass to locate the filters that exist on the root directory
                // we need to search for them in order to create the global exclusion filter list
                foreach (FlrBackupInfo flrBackupInfo in flrBackupInfoList)
                {
                    // A rule with an empty Directory and at least one excluded subdirectory is
                    // taken as the volume-wide rule. Only the wildcards of its first excluded
                    // entry become the global exclusion list, and only the first such rule is
                    // used.
                    if (String.IsNullOrEmpty(flrBackupInfo.Directory) && flrBackupInfo.ExcludedSubDirectories != null && flrBackupInfo.ExcludedSubDirectories.Count > 0)
                    {
                        ExcludedDirectoryInfo globalRuleForLastBackup = flrBackupInfo.ExcludedSubDirectories[0];
                        globalExcludedFileExtList = globalRuleForLastBackup.ExcludedFileWildcards;
                        break;
                    }
                }

                // now that we have the filter list for the root we can go ahead and populate the full path information
                foreach (FlrBackupInfo flrBackupInfo in flrBackupInfoList)
                {
                    if (!String.IsNullOrEmpty(flrBackupInfo.Directory))
                    {
                        string rootToSearch = flrBackupInfo.Directory;

                        // Example: "C:\Users\Docs" gives a path root of "C:\". That passes
                        // IsDriveValid and is cut to "C:". If the volume's DriveLetter is not
                        // "C:", the rule is skipped. Otherwise "C:" is removed, leaving
                        // "\Users\Docs" for the index lookup.
                        string drag = Path.GetPathRoot(rootToSearch);
                        if (IsDriveValid(drag))
                        {
                            drag = drag.Substring(0, 2);
                            if (!drag.Equals(volumeInfo.DriveLetter, StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }
                            rootToSearch = rootToSearch.Replace(drag, "");
                        }
                        // A path without a root such as "Users" becomes "\Users", because index
                        // lookups start from the volume root.
                        if (!Path.IsPathRooted(rootToSearch))
                        {
                            rootToSearch = String.Format("{0}{1}", Path.DirectorySeparatorChar, rootToSearch);
                        }
                        // Trailing backslashes are removed, so "\Users\" becomes "\Users". A lone
                        // "\" is left as is so that it still names the root.
                        if (rootToSearch != "\\")
                        {
                            rootToSearch = rootToSearch.TrimEnd('\\');
                        }
                        var root = ntfsIndex->FindDirectoryFromPath(rootToSearch);
                        if (root == null)
                        {
                            log.Warn("Included directory " + Utilities.MaskFilePaths(rootToSearch) + " not found.", this);
                            continue;
                        }
                        // Ancestors of the included folder are flagged so that the folder chain
                        // can be rebuilt. Their count is added to the number of included folders.
                        extraFiles += IncludeParentFolders(root);
                        NtfsParserHelper.DirectoryList includedFolders = ntfsIndex->FindDirectoryAndSubdirectories(root->FileReferenceNumber, true);
                        if (includedFolders != null)
                        {
                            // Compact is called on each directory list before it is stored. The
                            // special-folder list gets the same call in GetIncludedFileRanges.
                            includedFolders.Compact();

                            IncludedFolderInfo includedFolderInfo = new IncludedFolderInfo();

                            includedFolderInfo.IncludedFolders = includedFolders;
                            if (flrBackupInfo.ExcludedSubDirectories != null)
                            {
                                foreach (ExcludedDirectoryInfo excludedDirectoryInfo in flrBackupInfo.ExcludedSubDirectories)
                                {
                                    // The same drive prefix is removed from each excluded path.
                                    // This rewrites the caller's ExcludedDirectoryInfo objects in
                                    // place.
                                    if (IsDriveValid(drag))
                                    {
                                        excludedDirectoryInfo.Directory = excludedDirectoryInfo.Directory.Replace(drag, "");
                                    }
                                    string excludedDirectoryPath = excludedDirectoryInfo.Directory.TrimEnd('\\');
                                    // If the excluded path is not found, ExcludedFolders stays
                                    // null. ShouldAddFile then treats the entry as a wildcard-only
                                    // rule that applies anywhere under the included folder.
                                    var excludedFolder = ntfsIndex->FindDirectoryFromPath(excludedDirectoryPath);

                                    ExcludedFolderInfo excludedFolderInfo = new ExcludedFolderInfo();
                                    if (excludedFolder != null)
                                    {
                                        var excludedFolders = ntfsIndex->FindDirectoryAndSubdirectories(excludedFolder->FileReferenceNumber, true);
                                        if (excludedFolders != null)
                                        {
                                            excludedFolders.Compact();
                                        }
                                        excludedFolderInfo.ExcludedFolders = excludedFolders;
                                    }
                                    excludedFolderInfo.ExcludedFileWildcards = excludedDirectoryInfo.ExcludedFileWildcards;
                                    // A null wildcard list is replaced by an empty one so that
                                    // ShouldAddFile can read Count without checking for null.
                                    if (excludedFolderInfo.ExcludedFileWildcards == null)
                                    {
                                        excludedFolderInfo.ExcludedFileWildcards = new List<string>();
                                    }
                                    includedFolderInfo.ExcludedFolders.Add(excludedFolderInfo);
                                }
                            }
                            globalIncludedFolderInfoList.Add(includedFolderInfo);
                        }
                    }
                }
            }

            return extraFiles;
        }
        /// <summary>
        /// True when the string is not empty, is not a lone backslash, and contains exactly one
        /// ASCII letter. For example, "C:\" passes. A UNC root such as "\\server\share" contains
        /// many letters and fails.
        /// </summary>
        private bool IsDriveValid(string drive)
        {
            if (!string.IsNullOrEmpty(drive) && !drive.Equals("\\") && Regex.Matches(drive, "[a-zA-Z]").Count == 1)
            {
                return true;
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Builds the browse record for one index entry. Directories become DirectoryInfoNtfs, with
        /// HasChildDirectories and HasFiles worked out from their direct children, and the loop
        /// stops once both are true. Id joins the volume index and reference number, so volume 2
        /// and FRN 1234 give "2|1234".
        /// </summary>
        private FileInfoNtfs GetFileInfoNtfs(NtfsParserHelper.NtfsFile* file, int volumeIndex)
        {
            FileInfoNtfs fileInfoNtfs = null;

            if (file->IsDirectory())
            {
                fileInfoNtfs = new DirectoryInfoNtfs();
                DirectoryInfoNtfs directoryInfoNtfs = (DirectoryInfoNtfs)fileInfoNtfs;
                // GetAllItemsInParent scans the whole file table, so every directory returned by
                // GetAllFilesInParent costs one extra full pass.
                foreach (BasicFileInfo info in GetAllItemsInParent(file->FileReferenceNumber))
                {
                    if (!directoryInfoNtfs.HasChildDirectories && info.IsDirectory)
                    {
                        directoryInfoNtfs.HasChildDirectories = true;
                    }
                    if (!directoryInfoNtfs.HasFiles && !info.IsDirectory)
                    {
                        directoryInfoNtfs.HasFiles = true;
                    }
                    if (directoryInfoNtfs.HasFiles && directoryInfoNtfs.HasChildDirectories)
                    {
                        break;
                    }
                }
            }
            else
            {
                fileInfoNtfs = new FileInfoNtfs();
            }
            fileInfoNtfs.FileName = file->GetFilenameAsString();
            fileInfoNtfs.FileReferenceNumber = file->FileReferenceNumber;
            fileInfoNtfs.DateModified = file->GetDateModifiedAsDateTime();
            fileInfoNtfs.Id = String.Format("{0}|{1}", volumeIndex, file->FileReferenceNumber);
            fileInfoNtfs.Attributes = GetAttributeText((FileAttributes)file->Attributes);

            return fileInfoNtfs;
        }

        /// <summary>
        /// Produces the byte ranges, counts and sizes for a backup of one volume. Returns null when
        /// the object is disposed, no index is loaded, the version is unsupported, the type is
        /// unsupported with no recorded errors, or any exception occurs. If the type is unsupported
        /// but errors were recorded, it falls through and returns the empty result.
        /// </summary>
        public FilteredFileInfo GetIncludedFileRanges(List<FlrBackupInfo> flrBackupInfoList, VolumeInfo volumeInfo, DateTime backupVersion, ISkippedFilesProvider skippedFilesProvider = null)
        {
            FilteredFileInfo filteredFileInfo = new FilteredFileInfo();

            try
            {
                if (disposedValue)
                {
                    return null;
                }

                if (dataClusters == null)
                {
                    return null;
                }
                if (dataClusters->Version == (uint)NtfsParserHelper.Version.Version2)
                {
                    if (dataClusters->Type == (uint)NtfsParserHelper.Type.Ntfs)
                    {
                        NtfsParserHelper.NtfsIndex* ntfsIndex = dataClusters->GetNtfsIndex();

                        List<IncludedFolderInfo> globalIncludedFolderInfoList = new List<IncludedFolderInfo>();
                        List<string> globalExcludedFileExtList = new List<string>();
                        NtfsParserHelper.DirectoryList specialFolders = ntfsIndex->FindSpecialSubdirectories();
                        if (specialFolders != null)
                        {
                            specialFolders.Compact();
                        }
                        // IncludedFolders starts out as the number of ancestor folders flagged by
                        // InitFolderLists. Folders that match the rules are added to it later.
                        filteredFileInfo.IncludedFolders += InitFolderLists(volumeInfo, flrBackupInfoList, globalIncludedFolderInfoList, ref globalExcludedFileExtList);


                        log.Info($"Total files found: {ntfsIndex->FileCount}", this);

                        filteredFileInfo.DiscoveredItems = ntfsIndex->FileCount; 


                        // Earlier skipped-file records are requested before DeleteAllSkippedFiles
                        // runs. Later path lookups use this result to carry each file's Ignored
                        // setting forward. Without a provider, both calls fall back to an empty
                        // set and 0.
                        var skippedFiles = skippedFilesProvider?.GetSkippedFiles(true, volumeInfo) ?? Enumerable.Empty<SkippedFileInfo>();
                        log.Info($"Deleting volume skipped files", this);
                        int extraneousSkippedFilesFound = skippedFilesProvider?.DeleteAllSkippedFiles(volumeInfo) ?? 0;

                        log.Info($"Total skipped files: {skippedFiles.Count()}, found during delete {extraneousSkippedFilesFound}", this);

                        for (ulong fileIndex = 0; fileIndex < ntfsIndex->FileCount; fileIndex++)
                        {
                            try
                            {
                                var file = ntfsIndex->FileIndexes[fileIndex];

                                bool addFile = false;

                                // A file counts as special when it is special itself or sits
                                // inside a special folder. Of these, only $Secure is added.
                                // Special entries without a name add to SkippedSpecialFiles, and
                                // named special entries other than $Secure are counted nowhere.
                                var isSpecial = file->IsSpecial() || file->IsInDirectoryList(specialFolders);
                                if (isSpecial)
                                {
                                    // of the special files and folders only $Secure is included
                                    string fileName = file->GetFilenameAsString();
                                    if (!String.IsNullOrEmpty(fileName))
                                    {
                                        if (fileName.Equals("$Secure", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            addFile = true;
                                            filteredFileInfo.IncludedSpecialFiles++;
                                        }
                                    }
                                    else
                                    {
                                        filteredFileInfo.SkippedSpecialFiles++;
                                    }
                                }
                                else
                                {
                                    //Work through the user's specified includes and excludes
                                    foreach (IncludedFolderInfo inclusionInfo in globalIncludedFolderInfoList)
                                    {
                                        // The first inclusion rule that accepts the file decides
                                        // its fate. Both outcomes, included or recorded as
                                        // skipped, end with a break, so later rules are never
                                        // tried.
                                        if (inclusionInfo.ShouldAddFile(file, globalExcludedFileExtList))
                                        {
                                            addFile = true; 

                                            var dataStreamInfo = GetDataStreamInfo(file);
                                            bool isSparse = file->IsSparse();

                                            string filePath = file->GetPath(ntfsIndex);

                                            // A linear search by exact path comparison is done for
                                            // every accepted file, across all earlier skipped
                                            // records.
                                            var previousInfo = skippedFiles.Where(x => x.Path.Equals(filePath)).FirstOrDefault();
                                            // A file is reported as skipped unless an earlier
                                            // record exists and marks it Ignored. A file never
                                            // seen before is always reported.
                                            bool reportAsSkipped = previousInfo == null || !previousInfo.Ignored;

                                            var skippedReason = SkippedFileReason.None;

                                            //skip sparse files without data
                                            if (isSparse && !dataStreamInfo["SparseFileHasData"])
                                            {
                                                addFile = false;

                                                skippedReason |= SkippedFileReason.Sparse;

                                                if (reportAsSkipped)
                                                    filteredFileInfo.SkippedSparseFiles++;
                                            }
                                            //check for encrypted/compressed files
                                            if (dataStreamInfo["HasEncryption"])
                                            {
                                                //If the file is encrypted the address data is encrypted like the regular data
                                                //We don't want to save particularly this data
                                                addFile = false;

                                                skippedReason |= SkippedFileReason.Encrypted;

                                                if (reportAsSkipped)
                                                    filteredFileInfo.SkippedEncryptedFiles++;
                                            }
                                            else if (dataStreamInfo["HasCompression"])
                                            {
                                                //Don't save the address data which is compressed
                                                addFile = false;

                                                skippedReason |= SkippedFileReason.Compressed;

                                                if (reportAsSkipped)
                                                    filteredFileInfo.SkippedCompressedFiles++;
                                            }
                                            
                                            //if we still have addfile then we can continue with our backup
                                            if (addFile)
                                            {
                                                break;
                                            }

                                            if (!reportAsSkipped)
                                            {
                                                log.Info($"File {Utilities.MaskFilePaths(filePath)} set to be ignored, not reporting as skipped", this);
                                            }

                                            // The earlier Ignored setting is passed back to
                                            // AddSkippedFile, so it survives the
                                            // DeleteAllSkippedFiles call made before the loop.
                                            var isIgnored = previousInfo != null && previousInfo.Ignored;

                                            if (skippedFilesProvider != null)
                                            {
                                                skippedFilesProvider.AddSkippedFile(volumeInfo,
                                                                                filePath,
                                                                                backupVersion,
                                                                                skippedReason,
                                                                                isIgnored,
                                                                                true);

                                            }

                                            break;
                                        }
                                    }
                                }

                                // IncludeFile records the ranges and returns the logical size. The
                                // filename flag is set for ordinary files but cleared for $Secure,
                                // because included is passed as !isSpecial. So $Secure contributes
                                // ranges without being marked in its filename records.
                                if (addFile)
                                {
                                    //Add file to included range
                                    UInt64 sizeOfData = IncludeFile(file, filteredFileInfo, volumeInfo);
                                    if (file->IsDirectory())
                                    {
                                        filteredFileInfo.IncludedFolders++;
                                    }
                                    else
                                    {
                                        filteredFileInfo.IncludedFiles++;
                                    }
                                    filteredFileInfo.IncludedFilesSize += sizeOfData;
                                    //Flag file as having been included so we don't load more than is required
                                    UpdateFilteredFileFlag(file, !isSpecial);
                                }
                            }
                            catch (Exception ex)
                            {
                                log.Error($"Unable to process file at index: {fileIndex}", ex, this);
                                // The error is logged with its index and rethrown. The outer catch
                                // then returns null, so a single failing file ends the whole call
                                // with no result.
                                throw;
                            }
                        }

                        log.Info($"Filtered file info for {volumeInfo.DriveLetter} {volumeInfo.VolumeName}", filteredFileInfo, this);
                    }
                    else if (dataClusters->ErrorCount == 0)
                    {
                        log.Error($"Get data clusters failed: Unsupported index type: {dataClusters->Type}", this);
                        return null;
                    }
                }
                else
                {
                    log.Error($"Get data clusters failed: Unsupported version: {dataClusters->Version}", this);
                    return null;
                }
            }
            catch (Exception e)
            {
                log.Error("Error occurred", e, this);
                return null;
            }

            return filteredFileInfo;
        }
        
        /// <summary>
        /// Returns the reference number of the first file that has a user-filter-matching filename
        /// and a data range containing the given byte position, or 0 when there is none. Once a
        /// matching filename is found on a file that does not contain the position, the inner break
        /// moves on to the next file. Every check rebuilds the range dictionaries.
        /// </summary>
        public ulong FindFileFrnFromBlockPosition(Int64 blockPosition)
        {
            if (disposedValue)
            {
                return 0;
            }

            if (dataClusters == null)
            {
                return 0;
            }
            if (dataClusters->Version == (uint)NtfsParserHelper.Version.Version2)
            {
                if (dataClusters->Type == (uint)NtfsParserHelper.Type.Ntfs)
                {
                    NtfsParserHelper.NtfsIndex* ntfsIndex = dataClusters->GetNtfsIndex();

                    for (ulong fileIndex = 0; fileIndex < ntfsIndex->FileCount; fileIndex++)
                    {
                        NtfsParserHelper.NtfsFile* file = ntfsIndex->FileIndexes[fileIndex];

                        ulong filenameCount = file->GetFilenameCount();

                        for (ulong filenameIndex = 0; filenameIndex < filenameCount; filenameIndex++)
                        {
                            if (file->GetFilenameFromIndex(filenameIndex)->IsUserFilterMatch())
                            {
                                if (!IsBlockPositionInDataStreamRanges(blockPosition, file))
                                {
                                    break;
                                }
                                return file->FileReferenceNumber;
                            }
                        }
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Ranges are half-open. With key 4096 and length 8192, positions 4096 through 12287 match
        /// and 12288 does not. Each stream's ranges come from GetDataStreamRanges, so they include
        /// volumeStartOffset.
        /// </summary>
        private bool IsBlockPositionInDataStreamRanges(long blockPosition, NtfsParserHelper.NtfsFile* file)
        {
            ulong dataStreamCount = file->GetDataStreamCount();
            //Process each data stream
            for (ulong dataStreamIndex = 0; dataStreamIndex < dataStreamCount; dataStreamIndex++)
            {

                Dictionary<long, long> dataParts = GetDataStreamRanges(file->FileReferenceNumber, dataStreamIndex);

                foreach (KeyValuePair<long, long> part in dataParts)
                {
                    long end = part.Key + part.Value;
                    if (blockPosition >= part.Key && blockPosition < end)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Sets or clears the bit with value 2 on every filename record of the file and keeps all
        /// other bits. For example, Flags 0x03 becomes 0x01 when cleared and stays 0x03 when set.
        /// </summary>
        private void UpdateFilteredFileFlag(NtfsParserHelper.NtfsFile* file, bool included)
        {
            for (var fileName = file->FilenameStart; fileName != null; fileName = fileName->Next)
            {
                if (included)
                {
                    fileName->Flags |= 2;
                }
                else
                {
                    //Turn off the included flag
                    int result = fileName->Flags & ~2;
                    fileName->Flags = (byte)result;
                }
            }
        }

        /// <summary>
        /// The root is taken to be the first entry whose parent reference number equals its own.
        /// Returns 0 if no entry points to itself.
        /// </summary>
        private ulong GetVolumeRootId(NtfsParserHelper.NtfsIndex* ntfsIndex)
        {
            for (ulong fileIndex = 0; fileIndex < ntfsIndex->FileCount; fileIndex++)
            {
                NtfsParserHelper.NtfsFile* file = ntfsIndex->FileIndexes[fileIndex];
                if (file->GetParentFileReferenceNumber() == file->FileReferenceNumber)
                {
                    return file->FileReferenceNumber;
                }
            }
            return 0;
        }

        /// <summary>
        /// An unknown reference number gives false.
        /// </summary>
        public bool IsDirectory(UInt64 fileFrn)
        {
            NtfsParserHelper.NtfsFile* file = FindFileFromFileReferenceNumber(fileFrn);
            if (file == null)
            {
                return false;
            }

            return file->IsDirectory();
        }

        /// <summary>
        /// For files, a named data stream is appended after a colon, so stream "notes" of "a.txt"
        /// gives "a.txt:notes". The default stream index 0, an unnamed stream or a missing stream
        /// leaves the plain name. Directories never get a suffix.
        /// </summary>
        public string GetFileName(UInt64 fileFrn, UInt64 dataStreamIndex = 0)
        {
            NtfsParserHelper.NtfsFile* file = FindFileFromFileReferenceNumber(fileFrn);
            if (file == null)
            {
                return null;
            }

            var name = file->GetFilenameAsString();

            if (!file->IsDirectory())
            {
                NtfsParserHelper.NtfsDataStream* dataStream = file->GetDataStreamFromIndex(dataStreamIndex);
                if (dataStream != null)
                {
                    string dataStreamName = dataStream->GetNameAsString();
                    if (!String.IsNullOrEmpty(dataStreamName))
                    {
                        name += ":" + dataStreamName;
                    }
                }
            }
            return name;
        }

        public string GetFilePath(UInt64 fileFrn)
        {
            NtfsParserHelper.NtfsFile* file = FindFileFromFileReferenceNumber(fileFrn);
            if (file == null)
            {
                return null;
            }

            return file->GetPath(dataClusters->GetNtfsIndex());
        }

        /// <summary>
        /// An unknown reference number gives Normal, so callers cannot tell a missing entry from a
        /// plain file by this value alone.
        /// </summary>
        public FileAttributes GetFileAttributes(UInt64 fileFrn)
        {
            NtfsParserHelper.NtfsFile* file = FindFileFromFileReferenceNumber(fileFrn);
            if (file == null)
            {
                return System.IO.FileAttributes.Normal;
            }

            return (System.IO.FileAttributes)file->Attributes;
        }

        /// <summary>
        /// Returns 0 both for an unknown file and for a stream index the file does not have.
        /// </summary>
        public UInt64 GetFileSize(UInt64 fileFrn, UInt64 dataStreamIndex)
        {
            NtfsParserHelper.NtfsFile* file = FindFileFromFileReferenceNumber(fileFrn);
            if (file == null)
            {
                return 0;
            }

            NtfsParserHelper.NtfsDataStream* dataStream = file->GetDataStreamFromIndex(dataStreamIndex);
            if (dataStream == null)
            {
                return 0;
            }

            return dataStream->FileSize;
        }

        /// <summary>
        /// Resident means the stream is not nonresident. Unknown files or stream indexes give
        /// false.
        /// </summary>
        public bool IsResident(UInt64 fileFrn, UInt64 dataStreamIndex)
        {
            NtfsParserHelper.NtfsFile* file = FindFileFromFileReferenceNumber(fileFrn);
            if (file == null)
            {
                return false;
            }

            NtfsParserHelper.NtfsDataStream* dataStream = file->GetDataStreamFromIndex(dataStreamIndex);
            if (dataStream == null)
            {
                return false;
            }

            return !dataStream->IsNonresident();
        }

        /// <summary>
        /// Leading backslashes are removed from the helper's parent path, so "\Users\Docs" is
        /// returned as "Users\Docs".
        /// </summary>
        public string GetParentPath(UInt64 fileFrn)
        {
            NtfsParserHelper.NtfsFile* file = FindFileFromFileReferenceNumber(fileFrn);
            if (file == null)
            {
                return null;
            }

            NtfsParserHelper.NtfsIndex* ntfsIndex = dataClusters->GetNtfsIndex();
            return file->GetParentPath(ntfsIndex).TrimStart('\\');
        }

        /// <summary>
        /// Returns 0 when the file or stream cannot be found. Otherwise the value comes directly
        /// from the stream record.
        /// </summary>
        public ulong GetByteOffset(ulong fileFrn, ulong dataStreamIndex)
        {
            NtfsParserHelper.NtfsFile* file = FindFileFromFileReferenceNumber(fileFrn);
            if (file == null)
            {
                return 0;
            }

            NtfsParserHelper.NtfsDataStream* ndStream = file->GetDataStreamFromIndex(dataStreamIndex);
            if (ndStream == null)
            {
                return 0;
            }
            return ndStream->GetByteOffset();
        }

        /// <summary>
        /// Every per-FRN public query goes through this method. A repeated request for the same
        /// reference number returns the cached pointer without searching the index. Misses are not
        /// cached. The method dereferences dataClusters, so an index must be loaded first.
        /// </summary>
        private NtfsParserHelper.NtfsFile* FindFileFromFileReferenceNumber(ulong fileFrn)
        {
            //Check the cache first
            if (lastUsedFile != null && lastUsedFile->FileReferenceNumber == fileFrn)
            {
                //Check if we have a local file already so we don't do too many lookups
                return lastUsedFile;
            }
            NtfsParserHelper.NtfsFile* file = dataClusters->GetNtfsIndex()->FindFileFromFileReferenceNumber(fileFrn);

            //Add the new file to the cache
            if (file != null)
            {
                lastUsedFile = file;
            }

            return file;
        }

        public ulong GetDataStreamCount(UInt64 fileFrn)
        {
            NtfsParserHelper.NtfsFile* file = FindFileFromFileReferenceNumber(fileFrn);
            if (file == null)
            {
                return 0;
            }

            return file->GetDataStreamCount();
        }

        /// <summary>
        /// Maps the absolute start byte of each run of the stream to its length in bytes. Example:
        /// with volumeStartOffset 1048576, LCN 100, 4096 bytes per cluster and 3 clusters, the key
        /// is 1458176 and the value is 12288. Pairs with LCN 0 are left out. A missing file or
        /// stream gives an empty dictionary.
        /// </summary>
        public Dictionary<Int64, Int64> GetDataStreamRanges(UInt64 fileFrn, UInt64 dataStreamIndex)
        {
            NtfsParserHelper.NtfsFile* file = FindFileFromFileReferenceNumber(fileFrn);

            Dictionary<Int64, Int64> dataStreams = new Dictionary<Int64, Int64>();
            if (file == null)
            {
                return dataStreams;
            }
            NtfsParserHelper.NtfsDataStream* dataStream = file->GetDataStreamFromIndex(dataStreamIndex);
            if (dataStream == null)
            {
                return dataStreams;
            }


            NtfsParserHelper.NtfsMappingPairFindHandle findHandle;
            NtfsParserHelper.NtfsMappingPair mappingPair;

            // The do-while form handles the first pair returned by FindFirstMappingPair before
            // FindNextMappingPair is called. Runs with the same start overwrite each other's
            // entry.
            if (dataStream->FindFirstMappingPair(out findHandle, out mappingPair))
            {
                do
                {
                    if (mappingPair.LogicalClusterNumber != 0)
                    {
                        Int64 startOffset = volumeStartOffset + (Int64)mappingPair.LogicalClusterNumber * GetBytesPerCluster();
                        Int64 clusterLength = (Int64)(mappingPair.ClusterCount * (ulong)GetBytesPerCluster());

                        //We have the exact offset and clusters count
                        dataStreams[startOffset] = clusterLength;
                    }
                } while (findHandle.FindNextMappingPair(out mappingPair));
            }

            return dataStreams;
        }

        
        /// <summary>
        /// Climbs from the file's parent up toward the root and collects each ancestor's reference
        /// number, nearest first. The root itself is never added, because the loop stops when an
        /// entry's parent is itself or when a parent number of 0 is reached.
        /// </summary>
        private List<UInt64> GetAllParentDirectories(NtfsParserHelper.NtfsFile* file)
        {
            NtfsParserHelper.NtfsIndex* ntfsIndex = dataClusters->GetNtfsIndex();
            List<UInt64> parentFrns = new List<ulong>();
            UInt64 parentFrn = file->GetParentFileReferenceNumber();
            while (parentFrn != 0)
            {
                NtfsParserHelper.NtfsFile* parentFile = ntfsIndex->FindDirectoryFromFileReferenceNumber(parentFrn);
                UInt64 grandPaFrn = parentFile->GetParentFileReferenceNumber();
                if (grandPaFrn == parentFrn)
                {
                    //Even the root file points to itself
                    break;
                }
                parentFrns.Add(parentFile->FileReferenceNumber);
                parentFrn = grandPaFrn;
            }

            return parentFrns;
        }

        /// <summary>
        /// Collects what a restore of one item needs. The list holds the item itself, its ancestors
        /// below the root, and every user-filter-matching entry inside its folder tree that is not
        /// in a special folder. It returns null on the same conditions as GetIncludedFileRanges.
        /// </summary>
        public List<UInt64> GetAllFilesToRestore(UInt64 fileToRestoreFrn)
        {
            List<UInt64> allFilesForRestore = new List<ulong>();
            allFilesForRestore.Add(fileToRestoreFrn);
            try
            {
                if (disposedValue)
                {
                    return null;
                }

                if (dataClusters == null)
                {
                    return null;
                }

                if (dataClusters->Version == (uint)NtfsParserHelper.Version.Version2)
                {
                    if (dataClusters->Type == (uint)NtfsParserHelper.Type.Ntfs)
                    {
                        NtfsParserHelper.NtfsIndex* ntfsIndex = dataClusters->GetNtfsIndex();

                        // A reference number of 0 means the whole volume. The placeholder 0 is
                        // removed and the root's number is used for the search, but the root
                        // itself is not added.
                        if (fileToRestoreFrn == 0)
                        {
                            allFilesForRestore.Clear();
                            fileToRestoreFrn = GetVolumeRootId(ntfsIndex);
                        }

                        NtfsParserHelper.NtfsFile* fileToRestore = FindFileFromFileReferenceNumber(fileToRestoreFrn);

                        allFilesForRestore.AddRange(GetAllParentDirectories(fileToRestore));
                       
                        //Get a list of special files - we want to include them
                        NtfsParserHelper.DirectoryList specialFolders = ntfsIndex->FindSpecialSubdirectories();
                        //Get a list of subfolders under the required folder
                        NtfsParserHelper.DirectoryList subFolders = ntfsIndex->FindDirectoryAndSubdirectories(fileToRestoreFrn, true);

                        log.Info($"Files found: {ntfsIndex->FileCount}", this);
                        for (ulong fileIndex = 0; fileIndex < ntfsIndex->FileCount; fileIndex++)
                        {
                            try
                            {
                                NtfsParserHelper.NtfsFile* file = ntfsIndex->FileIndexes[fileIndex];

                                NtfsParserHelper.NtfsFilename* filename = file->FilenameStart;
                                if (filename == null)
                                {
                                    //Must have a filename to restore
                                    continue;
                                }

                                //Skip special folders - no need to clutter the restore
                                if (file->IsInDirectoryList(specialFolders))
                                {
                                    continue;
                                }

                                if (filename->IsUserFilterMatch() && file->IsInDirectoryList(subFolders))
                                {
                                    allFilesForRestore.Add(file->FileReferenceNumber);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Unlike GetIncludedFileRanges, a failing entry here is only
                                // logged and skipped, and the rest of the list is still built.
                                log.Error($"Unable to process file at index: {fileIndex}", ex, this);
                            }
                        }
                    }
                    else if (dataClusters->ErrorCount == 0)
                    {
                        log.Error($"Get data clusters failed: Unsupported index type: {dataClusters->Type}", this);
                        return null;
                    }
                }
                else
                {
                    log.Error($"Get data clusters failed: Unsupported version: {dataClusters->Version}", this);
                    return null;
                }
            }
            catch (Exception e)
            {
                log.Error("Error occurred", e, this);
                return null;
            }

            return allFilesForRestore;
        }

        /// <summary>
        /// Minimal child record used by GetFileInfoNtfs to decide HasFiles and HasChildDirectories.
        /// </summary>
        private class BasicFileInfo
        {
            public bool IsDirectory { get; set; }
            public UInt64 FileReferenceNumber { get; set; }
        }

        /// <summary>
        /// One exclusion under an included folder. A null ExcludedFolders means the excluded path
        /// was not found, and the wildcards then apply anywhere under the included folder.
        /// Wildcards are never null, because InitFolderLists replaces null with an empty list.
        /// </summary>
        private class ExcludedFolderInfo
        {
            public List<string> ExcludedFileWildcards;
            public NtfsParserHelper.DirectoryList ExcludedFolders;
        }

        /// <summary>
        /// One included folder tree and its exclusions. The file lists of the exclusion rules are
        /// checked in order inside ShouldAddFile.
        /// </summary>
        private class IncludedFolderInfo
        {
            public NtfsParserHelper.DirectoryList IncludedFolders;
            public List<ExcludedFolderInfo> ExcludedFolders = new List<ExcludedFolderInfo>();

            /// <summary>
            /// Returns true when the file belongs in the backup under this rule. Example: with a
            /// wildcard-only rule "*.tmp", the file "a.tmp" in an included folder returns false.
            /// With an excluded folder whose wildcards are "*.log", "b.txt" inside that folder is
            /// kept unless the global list matches it, and "b.log" is dropped.
            /// </summary>
            public bool ShouldAddFile(NtfsParserHelper.NtfsFile* file, List<string> globalFileExclList)
            {
                //The file or its parent must be one of the included folders
                if (IncludedFolders.FindDirectoryFromFileReferenceNumber(file->FileReferenceNumber) == null &&
                    IncludedFolders.FindDirectoryFromFileReferenceNumber(file->GetParentFileReferenceNumber()) == null)
                {
                    return false;
                }

                foreach (ExcludedFolderInfo excludedFolderInfo in ExcludedFolders)
                {
                    bool inExcludedFolder = excludedFolderInfo.ExcludedFolders != null &&
                        (excludedFolderInfo.ExcludedFolders.FindDirectoryFromFileReferenceNumber(file->FileReferenceNumber) != null ||
                         excludedFolderInfo.ExcludedFolders.FindDirectoryFromFileReferenceNumber(file->GetParentFileReferenceNumber()) != null);

                    if (file->IsDirectory())
                    {
                        //An excluded folder is only kept when some of its files are filtered by wildcards
                        if (inExcludedFolder)
                        {
                            // A directory inside an excluded folder with no wildcards is dropped.
                            // If it has wildcards it is kept, so the files the wildcards do not
                            // remove still have their folder.
                            return excludedFolderInfo.ExcludedFileWildcards.Count > 0;
                        }
                        continue;
                    }

                    // A wildcard-only rule drops a file when either the rule's wildcards or the
                    // global list matches its name. Otherwise the next rule is checked.
                    if (excludedFolderInfo.ExcludedFolders == null)
                    {
                        if (IsExcludedByWildcard(file, excludedFolderInfo) || IsExcludedByGlobalList(file, globalFileExclList))
                        {
                            return false;
                        }
                        continue;
                    }

                    // For a file inside an excluded folder, the first matching rule decides. With
                    // no wildcards the whole folder is excluded. Otherwise the file is kept unless
                    // its name matches the rule's wildcards or the global list.
                    if (inExcludedFolder)
                    {
                        if (excludedFolderInfo.ExcludedFileWildcards.Count == 0)
                        {
                            return false;
                        }
                        return !IsExcludedByWildcard(file, excludedFolderInfo) && !IsExcludedByGlobalList(file, globalFileExclList);
                    }

                    if (globalFileExclList.Count > 0 && IsExcludedByGlobalList(file, globalFileExclList))
                    {
                        return false;
                    }
                }

                // Directories that get past every rule are kept. Files are still checked against
                // the global list one last time.
                return file->IsDirectory() || !IsExcludedByGlobalList(file, globalFileExclList);
            }

            private bool IsExcludedByWildcard(NtfsParserHelper.NtfsFile* file, ExcludedFolderInfo excludedFolderInfo)
            {
                return IsFileNameMatch(file->GetFilenameAsString(), excludedFolderInfo.ExcludedFileWildcards);
            }

            private bool IsExcludedByGlobalList(NtfsParserHelper.NtfsFile* file, List<string> globalFileExlList)
            {
                return IsFileNameMatch(file->GetFilenameAsString(), globalFileExlList);
            }

            /// <summary>
            /// Case-insensitive matching through ToLower, with stars only meaningful at the ends.
            /// "*.tmp" becomes a suffix test on ".tmp", "log*" a prefix test, "*x*" a contains
            /// test, and a name without stars must match exactly. "a*b" has an inner star, so it
            /// matches nothing. A lone "*" trims to "" and matches every name.
            /// </summary>
            private static bool IsFileNameMatch(string fileName, List<string> wildcards)
            {
                string name = fileName.ToLower();
                foreach (string wildcard in wildcards)
                {
                    string pattern = wildcard.Trim('*').ToLower();
                    if (!wildcard.Contains("*") && name == pattern)
                    {
                        return true;
                    }
                    if (wildcard.StartsWith("*") && wildcard.EndsWith("*") && name.Contains(pattern))
                    {
                        return true;
                    }
                    if (wildcard.StartsWith("*") && name.EndsWith(pattern))
                    {
                        return true;
                    }
                    if (wildcard.EndsWith("*") && name.StartsWith(pattern))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Lists the direct children of a folder, using 0 for the root, that have a
        /// user-filter-matching first filename. Returns null when the object is disposed, no index
        /// is loaded, or the index is not a Version2 NTFS index. Entries that fail are logged and
        /// skipped.
        /// </summary>
        private List<BasicFileInfo> GetAllItemsInParent(UInt64 parentFolderFrn)
        {
            var allItemsInParent = new List<BasicFileInfo>();
            try
            {
                if (disposedValue)
                {
                    return null;
                }

                if (dataClusters == null)
                {
                    return null;
                }

                if (dataClusters->Version != (uint)NtfsParserHelper.Version.Version2 ||
                    dataClusters->Type != (uint)NtfsParserHelper.Type.Ntfs)
                {
                    //Invalid file system
                    return null;
                }
                NtfsParserHelper.NtfsIndex* ntfsIndex = dataClusters->GetNtfsIndex();

                if (parentFolderFrn == 0)
                {
                    parentFolderFrn = GetVolumeRootId(ntfsIndex);
                }

                for (ulong fileIndex = 0; fileIndex < ntfsIndex->FileCount; fileIndex++)
                {
                    try
                    {
                        NtfsParserHelper.NtfsFile* file = ntfsIndex->FileIndexes[fileIndex];

                        NtfsParserHelper.NtfsFilename* filename = file->FilenameStart;
                        if (filename == null || !filename->IsUserFilterMatch())
                        {
                            //Must have a filename and must not be a special file
                            continue;
                        }

                        if (file->GetParentFileReferenceNumber() == parentFolderFrn)
                        {
                            //This is a direct member of the required directory
                            var basicFileInfo = new BasicFileInfo()
                            {
                                IsDirectory = file->IsDirectory(),
                                FileReferenceNumber = file->FileReferenceNumber
                            };
                            allItemsInParent.Add(basicFileInfo);
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error($"Unable to process file at index: {fileIndex}", ex, this);
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("Error occurred", e, this);
                return null;
            }

            return allItemsInParent;
        }

        /// <summary>
        /// Browse listing of the direct children of a folder, using 0 for the root. It can leave
        /// out directories and filter by search term. Each kept entry is built with
        /// GetFileInfoNtfs, so every directory in the result costs another full index pass. Null
        /// results follow the same rules as the other index-walking methods.
        /// </summary>
        public List<FileInfoNtfs> GetAllFilesInParent(int volumeIndex, UInt64 parentFolderFrn, string searchTerm, bool includeFolders)
        {
            List<FileInfoNtfs> allItemsInParent = new List<FileInfoNtfs>();
            try
            {
                if (disposedValue)
                {
                    return null;
                }

                if (dataClusters == null)
                {
                    return null;
                }

                if (dataClusters->Version == (uint)NtfsParserHelper.Version.Version2)
                {
                    if (dataClusters->Type == (uint)NtfsParserHelper.Type.Ntfs)
                    {
                        NtfsParserHelper.NtfsIndex* ntfsIndex = dataClusters->GetNtfsIndex();

                        log.Info($"Files found: {ntfsIndex->FileCount}", this);
                        if (parentFolderFrn == 0)
                        {
                            parentFolderFrn = GetVolumeRootId(ntfsIndex);
                        }

                        for (ulong fileIndex = 0; fileIndex < ntfsIndex->FileCount; fileIndex++)
                        {
                            try
                            {
                                NtfsParserHelper.NtfsFile* file = ntfsIndex->FileIndexes[fileIndex];

                                NtfsParserHelper.NtfsFilename* filename = file->FilenameStart;

                                //Check if we need folders
                                if (!includeFolders && file->IsDirectory())
                                {
                                    continue;
                                }

                                if (filename != null && filename->IsUserFilterMatch() && filename->IsSearchTermMatch(searchTerm))
                                {
                                    if (file->GetParentFileReferenceNumber() == parentFolderFrn)
                                    {
                                        //This is a direct member of the required directory
                                        FileInfoNtfs fileInfoNtfs = GetFileInfoNtfs(file, volumeIndex);
                                        allItemsInParent.Add(fileInfoNtfs);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                log.Error($"Unable to process file at index: {fileIndex}", ex, this);
                            }
                        }
                    }
                    else if (dataClusters->ErrorCount == 0)
                    {
                        log.Error($"Get data clusters failed: Unsupported index type: {dataClusters->Type}", this);
                        return null;
                    }
                }
                else
                {
                    log.Error($"Get data clusters failed: Unsupported version: {dataClusters->Version}", this);
                    return null;
                }
            }
            catch (Exception e)
            {
                log.Error("Error occurred", e, this);
                return null;
            }

            return allItemsInParent;
        }

        /// <summary>
        /// Walks up from the given entry and flags each ancestor below the root as included,
        /// returning how many were flagged. For "\Users\Docs", "\Users" is flagged and 1 is
        /// returned. For the root itself, the first parent is the root, so 0 is returned.
        /// </summary>
        private UInt64 IncludeParentFolders(NtfsParserHelper.NtfsFile* file)
        {
            UInt64 extraFiles = 0;
            bool rootDir = false;

            NtfsParserHelper.NtfsIndex* ntfsIndex = dataClusters->GetNtfsIndex();
            NtfsParserHelper.NtfsFile* currentDir = file;

            do
            {
                UInt64 parentDir = currentDir->GetParentFileReferenceNumber();
                currentDir = ntfsIndex->FindFileFromFileReferenceNumber(parentDir);
                rootDir = currentDir->GetParentFileReferenceNumber() == currentDir->FileReferenceNumber;

                if (!rootDir)
                {
                    extraFiles++;
                    UpdateFilteredFileFlag(currentDir, true);
                }
            } while (!rootDir);

            return extraFiles;
        }

        /// <summary>
        /// Adds the disk ranges of every data stream to IncludedRanges and returns the sum of their
        /// logical FileSize values. Offsets are based on volumeInfo.StartingOffset rather than
        /// volumeStartOffset. LCN multiplied by cluster size is computed unsigned before the cast.
        /// Runs with LCN 0 add no range but still count toward the size.
        /// </summary>
        private UInt64 IncludeFile(NtfsParserHelper.NtfsFile* file, FilteredFileInfo filteredFileInfo, VolumeInfo volumeInfo)
        {
            UInt64 dataCount = file->GetDataStreamCount();
            UInt64 totalSize = 0;

            for (ulong dataIndex = 0; dataIndex < dataCount; dataIndex++)
            {
                NtfsParserHelper.NtfsDataStream* data = file->GetDataStreamFromIndex(dataIndex);
                if (data != null)
                {
                    totalSize += data->FileSize;
                    NtfsParserHelper.NtfsMappingPairFindHandle findHandle;
                    NtfsParserHelper.NtfsMappingPair mappingPair;

                    if (data->FindFirstMappingPair(out findHandle, out mappingPair))
                    {
                        do
                        {
                            if (mappingPair.LogicalClusterNumber != 0)
                            {
                                Int64 startOffset = volumeInfo.StartingOffset + (Int64)(mappingPair.LogicalClusterNumber * (ulong)GetBytesPerCluster());
                                Int64 clusterLength = (Int64)(mappingPair.ClusterCount * (ulong)GetBytesPerCluster());

                                //We have the exact offset and clusters count
                                filteredFileInfo.IncludedRanges[startOffset] = clusterLength;
                            }
                        } while (findHandle.FindNextMappingPair(out mappingPair));
                    }
                }
            }
            return totalSize;
        }

        /// <summary>
        /// Combines flags across all streams. Any stream with allocated clusters sets
        /// SparseFileHasData, any encrypted stream sets HasEncryption, and any compressed stream
        /// sets HasCompression. The dictionary keys must match the string lookups in
        /// GetIncludedFileRanges exactly.
        /// </summary>
        private Dictionary<string, bool> GetDataStreamInfo(NtfsParserHelper.NtfsFile* file)
        {
            UInt64 dataCount = file->GetDataStreamCount();
            Dictionary<string, bool> info = new Dictionary<string, bool>
            {
                { "SparseFileHasData", false },
                { "HasEncryption", false },
                { "HasCompression", false }
            };

            for (ulong dataIndex = 0; dataIndex < dataCount; dataIndex++)
            {
                NtfsParserHelper.NtfsDataStream* stream = file->GetDataStreamFromIndex(dataIndex);
                if (stream != null)
                {
                    //Check this is a sparse file that contains actual data
                    if (stream->GetTotalMappingPairAllocatedClusterCount() > 0)
                    {
                        info["SparseFileHasData"] = true;
                    }

                    if (stream->IsEncrypted())
                    {
                        info["HasEncryption"] = true;
                    }
                    if (stream->IsCompressed())
                    {
                        info["HasCompression"] = true;
                    }
                }
            }

            return info;
        }

        /// <summary>
        /// Checks that the region [pointer, pointer + size) lies inside a file record buffer of
        /// bytesPerFileRecord bytes. A size of 0 always passes. For a 1024-byte record, offset 1000
        /// with size 24 ends at 1024 and passes, while size 25 ends at 1025 and fails. The end &lt;
        /// offset test catches wraparound of the unsigned sum.
        /// </summary>
        static unsafe bool CheckNtfsFileRecordAccess(Byte* fileRecordBuffer,
                                                     UInt32 bytesPerFileRecord,
                                                     Byte* fileRecordPointer,
                                                     UInt32 size)
        {
            bool result = false;

            if (size == 0)
            {
                return true;
            }
            if (fileRecordPointer >= fileRecordBuffer)
            {
                UInt64 offset = (UInt64)(fileRecordPointer - fileRecordBuffer);

                if (offset <= bytesPerFileRecord &&
                    size <= bytesPerFileRecord)
                {
                    UInt64 end = offset + size;

                    if (end < offset)
                    {
                        /* Require overflow check */
                        return result;
                    }
                    if (end <= bytesPerFileRecord)
                    {
                        result = true;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Sequential layout with Pack = 1 keeps the three header fields at byte offsets 0, 4 and 6
        /// with no padding, 8 bytes in total, so the struct can be read directly from record bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct NtfsFileRecord
        {
            public UInt32 Type;  /* Usually the magic is "FILE". */
            public UInt16 UpdateSequenceOffset; /* Offset of the update sequence. NOTE: relative to the start of the record U16. */
            public UInt16 UpdateSequenceCount; /* Size in U16s of the update sequence. */
        }

        /// <summary>
        /// Converts attribute flags into letter codes in a fixed order, one letter per set flag.
        /// ReadOnly, Hidden and Archive give "RHA", a plain directory with Archive gives "DA", and
        /// no flags give an empty string.
        /// </summary>
        public string GetAttributeText(FileAttributes fileAttributes)
        {
            StringBuilder sb = new StringBuilder();

            //See  https://support.microsoft.com/en-us/kb/100108 for more information on these bitfields
            if ((fileAttributes & FileAttributes.ReadOnly) != 0)
            {
                sb.Append("R");
            }
            if ((fileAttributes & FileAttributes.Hidden) != 0)
            {
                sb.Append("H");
            }
            if ((fileAttributes & FileAttributes.System) != 0)
            {
                sb.Append("S");
            }
            if ((fileAttributes & FileAttributes.Directory) != 0)
            {
                sb.Append("D");
            }
            if ((fileAttributes & FileAttributes.Archive) != 0)
            {
                sb.Append("A");
            }
            if ((fileAttributes & FileAttributes.Device) != 0)
            {
                sb.Append("N");
            }
            if ((fileAttributes & FileAttributes.Temporary) != 0)
            {
                sb.Append("T");
            }
            if ((fileAttributes & FileAttributes.SparseFile) != 0)
            {
                sb.Append("P");
            }
            if ((fileAttributes & FileAttributes.ReparsePoint) != 0)
            {
                sb.Append("L");
            }
            if ((fileAttributes & FileAttributes.Compressed) != 0)
            {
                sb.Append("C");
            }
            if ((fileAttributes & FileAttributes.Offline) != 0)
            {
                sb.Append("O");
            }
            if ((fileAttributes & FileAttributes.NotContentIndexed) != 0)
            {
                sb.Append("I");
            }
            if ((fileAttributes & FileAttributes.Encrypted) != 0)
            {
                sb.Append("E");
            }
            if ((fileAttributes & FileAttributes.IntegrityStream) != 0)
            {
                sb.Append("V");
            }
            if ((fileAttributes & FileAttributes.NoScrubData) != 0)
            {
                sb.Append("X");
            }

            return sb.ToString();
        }

        #endregion

        #region Dispose pattern
        /// <summary>
        /// Set by Dispose, and set back to false by a successful LoadFromFile, so an instance can
        /// be loaded again after disposal. The collection-returning queries check it first.
        /// </summary>
        private bool disposedValue = false; // To detect redundant calls

        /// <summary>
        /// The unmanaged index is freed on both the explicit path and the finalizer path, since the
        /// runtime does not reclaim it. The flag makes repeated calls harmless.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;

                FreeDataClusters();
            }

        }

        /// <summary>
        /// Finalizer fallback for instances that are never disposed. It frees the unmanaged index
        /// only.
        /// </summary>
        ~NtfsParserProvider()
        {
            Dispose(false);
        }

        #endregion

        #region INtfsParser

        #region Internal Methods
        /// <summary>
        /// Releases the current index, and does nothing when none is loaded. The helper's free call
        /// is used only for scanned indexes, while loadPool is emptied in every case. lastUsedFile
        /// is cleared along with dataClusters so the cache can never point into freed memory.
        /// </summary>
        private void FreeDataClusters()
        {
            if (dataClusters != null)
            {
                if (isDllDataClusters)
                {
                    NtfsParserHelper.FreeDataClusters(dataClusters, debug);
                }
                loadPool.Empty();

                lastUsedFile = null;
                dataClusters = null;
                isDllDataClusters = false;
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Replaces any current index with a fresh scan of the given path and logs the helper's
        /// messages. It throws LannotoError when the scan reports errors. isDllDataClusters is set
        /// only after that check passes.
        /// </summary>
        public void ScanDisks(string pathToScan)
        {
            //Free the memory of any existing data clusters
            FreeDataClusters();

            dataClusters = NtfsParserHelper.GetDataClusters(pathToScan, allocationLimit, debug);
            LogDataClusterResults();
            if (dataClusters->ErrorCount != 0)
            {
                throw new LannotoError("FailedToScanVolume", typeof(WindowsAgentStrings), pathToScan);
            }

            isDllDataClusters = true;
        }

        /// <summary>
        /// Both size getters read from the loaded index and require ScanDisks or LoadFromFile to
        /// have succeeded. The range methods multiply cluster numbers by this value.
        /// </summary>
        public long GetBytesPerCluster()
        {
            return (Int64)dataClusters->GetNtfsIndex()->BytesPerCluster;
        }

        public long GetBytesPerFileRecord()
        {
            return (Int64)dataClusters->GetNtfsIndex()->BytesPerFileRecord;
        }

        /// <summary>
        /// Writes the current index to a catalogue file through DBHelper. Returns false when the
        /// file cannot be created or the save throws, and the stream is closed in both cases.
        /// </summary>
        public bool SaveToFile(string filePath, VolumeInfo volumeInfo)
        {
            var outputStreamHelper = new OutputStreamHelper();
            if (outputStreamHelper.CreateFileStream(filePath))
            {
                try
                {
                    DBHelper.SaveDataClusters(dataClusters, outputStreamHelper, volumeInfo.VolumeName, 0);
                }
                catch (Exception e)
                {
                    log.Error("Failed to save file catalogue.", e, this);
                    return false;
                }
                finally
                {
                    outputStreamHelper.Close();
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Replaces the index with one read from a catalogue file. Returns false when the file will
        /// not open, the load reports errors, the stream ends in error, or an exception is thrown.
        /// On success it clears disposedValue, marks the index as pool-owned and stores the volume
        /// start offset.
        /// </summary>
        public bool LoadFromFile(string filePath, long volumeStartOffset)
        {
            FreeDataClusters();
            var inputStreamHelper = new InputStreamHelper();
            if (inputStreamHelper.Open(filePath))
            {
                try
                {
                    dataClusters = DBHelper.LoadDataClusters(null, inputStreamHelper, loadPool, out dataClusterVolumeName, out dataClusterAllocationLimit);
                    LogDataClusterResults();

                    // A truncated or unreadable file leaves the stream in error, and the index
                    // read from it is not used.
                    if (dataClusters->ErrorCount != 0 || inputStreamHelper.IsError())
                    {
                        return false;
                    }

                    disposedValue = false;
                    isDllDataClusters = false;
                }
                catch (Exception e)
                {
                    log.Error("Failed to load file catalogue.", e, this);
                    return false;
                }
                finally
                {
                    inputStreamHelper.Close();
                    // If loading produced no index, the pool is emptied here, because
                    // FreeDataClusters only acts when dataClusters is not null.
                    if (dataClusters == null)
                    {
                        loadPool.Empty();
                    }
                }
            }
            else
            {
                return false;
            }

            // Stored only after a successful load. GetDataStreamRanges adds it to every cluster
            // offset.
            this.volumeStartOffset = volumeStartOffset;

            return true;
        }

        /// <summary>
        /// Explicit interface implementation, so it is reached through IDisposable, for example in
        /// a using statement. GC.SuppressFinalize is called because the index has already been
        /// freed.
        /// </summary>
        void IDisposable.Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
        #endregion
    }
}
