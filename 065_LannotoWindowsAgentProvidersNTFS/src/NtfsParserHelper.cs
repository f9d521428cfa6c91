/*
 * Describes, with blittable structs, a native in-memory index of an NTFS volume and walks it from
 * managed code. GetDataClusters calls the native library and returns an Index header; NtfsIndex
 * starts with that header and adds a sorted array of NtfsFile pointers. Each NtfsFile links to
 * NtfsFilename and NtfsDataStream lists, and each stream to NtfsExtendedDataRun lists. Paths and
 * ancestry are worked out by repeatedly looking up a filename's parent reference number by binary
 * search, up to MaxFolderDepth hops, until the root reference number is reached. Cluster runs are
 * decoded lazily from mapping-pair bytes through NtfsMappingPairFindHandle, which carries decoding
 * state from one call to the next.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Lannoto.WindowsAgent.Providers.NTFSParser
{
    [DesignerCategory("")]
    static partial class NtfsParserHelper
    {
        /// <summary>
        /// Not read by any member below.
        /// </summary>
        public const uint CurrentVersion = 2;
        /// <summary>
        /// File IDs (the low 48 bits of a reference number) below this value make IsSpecial and
        /// IsSpecialOrInSpecialSubdirectory return true.
        /// </summary>
        public const ulong NtfsFirstUserFileNumber = 16;
        /// <summary>
        /// Every upward parent walk stops successfully when a parent reference number equals this
        /// exact 64-bit value, sequence bits included.
        /// </summary>
        public const ulong NtfsRootFileReferenceNumber = 0x0005000000000005;
        /// <summary>
        /// Cap on parent hops in every ancestor walk, so a cycle in parent links ends instead of
        /// looping forever.
        /// </summary>
        public const ulong MaxFolderDepth = 256;

        /// <summary>
        /// Pack = 1 on this and the other native structs removes padding, so field order and sizes
        /// must match the native layout byte for byte.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
        private struct NtfsFileRecord // NTFS_FILE_EXTENDED
        {
            public uint                                         Type; // 'FILE'
            public ushort                                       UpdateSequenceOffset;
            public ushort                                       UpdateSequenceCount;
        };

        /// <summary>
        /// Both entry pairs bind the same native exports; GetDataClusters and FreeDataClusters
        /// below choose between them with their debug flag.
        /// </summary>
        internal static class UnsafeNativeMethods
        {
            [DllImport("LannotoNTFSParser64.dll", EntryPoint = "GetDataClusters", SetLastError = true, CharSet = CharSet.Unicode)]
            internal static extern unsafe Index* GetDataClustersDebug(string volumeName, ulong allocationLimit);
            [DllImport("LannotoNTFSParser64.dll", EntryPoint = "FreeDataClusters", SetLastError = true)]
            internal static extern unsafe uint FreeDataClustersDebug(Index* dataClusters);
            [DllImport("LannotoNTFSParser64.dll", EntryPoint = "GetDataClusters", SetLastError = true, CharSet = CharSet.Unicode)]
            internal static extern unsafe Index* GetDataClusters(string volumeName, ulong allocationLimit);
            [DllImport("LannotoNTFSParser64.dll", EntryPoint = "FreeDataClusters", SetLastError = true)]
            internal static extern unsafe uint FreeDataClusters(Index* dataClusters);
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
        internal partial struct LogItem
        {
            /// <summary>
            /// Log entries form a singly linked list that ends at a null Next, starting from
            /// Index.LogItemStart.
            /// </summary>
            public unsafe LogItem* Next;
            public ulong MessageLength;
            public uint Type;

            /// <summary>
            /// PtrToStringUni takes an int length, so a MessageLength above int.MaxValue is clamped
            /// rather than cast, which would wrap it negative.
            /// </summary>
            public unsafe string GetMessageAsString()
            {
                return Marshal.PtrToStringUni(new IntPtr(GetMessageAsWcharPointer()),
                    MessageLength <= int.MaxValue ? (int)MessageLength : int.MaxValue);
            }
        }

        internal static class IndexType
        {
            public const uint Unknown = 0x0;
            public const uint Ntfs = 0x1;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
        internal partial struct Index // NTFS_INDEX
        {
            /// <summary>
            /// Header shared by the native result; Type holds one of the IndexType values, and the
            /// counts tally the LogItem entries by severity.
            /// </summary>
            public uint                                         Version;
            public uint                                         Type;
            public ulong                                        ErrorCount;
            public ulong                                        WarningCount;
            public ulong                                        InfoCount;

            public unsafe LogItem*                              LogItemStart;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
        internal partial struct NtfsIndex
        {
            /// <summary>
            /// Header comes first, so this struct begins with the same layout as Index.
            /// </summary>
            public Index                                        Header;
            public ulong                                        MasterFileTableLogicalClusterNumber;
            public ulong                                        FileCount;
            public ulong                                        FilenameCount;
            private ulong                                       Reserved;

            /// <summary>
            /// Array of FileCount pointers sorted ascending by file ID; every binary search in this
            /// struct depends on that order.
            /// </summary>
            public unsafe NtfsFile**                            FileIndexes;
            public uint                                         BytesPerCluster;
            public uint                                         BytesPerFileRecord;
            public uint                                         BytesPerSector;

            /// <summary>
            /// Binary search over FileIndexes on the 48-bit file ID, followed by an exact match on
            /// the full reference number, sequence bits included.
            /// </summary>
            public unsafe NtfsFile* FindFileFromFileReferenceNumber(ulong fileReferenceNumber)
            {
                ulong min = 0;
                ulong max = FileCount;
                // Only the ID part drives the search; the sequence bits are checked once an ID
                // match is found.
                ulong fileID = GetNtfsFileIDFromFileReferenceNumber(fileReferenceNumber);

                while (min < max)
                {
                    // Written as min + half the span rather than (min + max) / 2 so the sum cannot
                    // overflow.
                    ulong mid = min + ((max - min) / 2);
                    var file = FileIndexes[mid];
                    ulong fileIDIndex = GetNtfsFileIDFromFileReferenceNumber(file->FileReferenceNumber);
                    // When the ID matches but the full reference differs, the break returns null
                    // rather than probing neighbours, so a stale reference with an old sequence
                    // number finds nothing.
                    if (fileID < fileIDIndex)
                        max = mid;
                    else if (fileID > fileIDIndex)
                        min = mid + 1;
                    else if (file->FileReferenceNumber == fileReferenceNumber)
                        return file;
                    else
                        break;
                }

                return null;
            }

            /// <summary>
            /// Same search as FindFileFromFileReferenceNumber, but any entry with a matching ID is
            /// accepted whatever its sequence bits.
            /// </summary>
            public unsafe NtfsFile* FindFileFromFileID(ulong fileID)
            {
                ulong min = 0;
                ulong max = FileCount;

                while (min < max)
                {
                    ulong mid = min + ((max - min) / 2);
                    var file = FileIndexes[mid];
                    ulong fileIDIndex = GetNtfsFileIDFromFileReferenceNumber(file->FileReferenceNumber);
                    if (fileID < fileIDIndex)
                        max = mid;
                    else if (fileID > fileIDIndex)
                        min = mid + 1;
                    else
                        return file;
                }

                return null;
            }

            /// <summary>
            /// Returns null both when the reference is absent and when it names a non-directory.
            /// </summary>
            public unsafe NtfsFile* FindDirectoryFromFileReferenceNumber(ulong fileReferenceNumber)
            {
                NtfsFile* file = FindFileFromFileReferenceNumber(fileReferenceNumber);

                if (file != null && file->IsDirectory())
                    return file;

                return null;
            }

            public unsafe NtfsFile* FindDirectoryFromFileID(ulong fileID)
            {
                NtfsFile* file = FindFileFromFileID(fileID);

                if (file != null && file->IsDirectory())
                    return file;

                return null;
            }

            /// <summary>
            /// Builds the absolute path from the leaf upward, using the given filename for the leaf
            /// and each ancestor's first filename (FilenameStart), prepending a backslash segment
            /// at each step.
            /// </summary>
            public unsafe string GetPath(NtfsFilename* filename)
            {
                if (filename == null)
                    return null;

                // Example: "a.txt" whose parent "docs" sits under the root gives "\a.txt" first,
                // then "\docs\a.txt" when the walk reaches the root.
                string path = "\\" + filename->GetNameAsString();
                ulong parentFileReferenceNumber = filename->ParentFileReferenceNumber;

                for (uint depth = 0; ; depth++)
                {
                    // The depth test runs before the root test, so a chain whose root-bound parent
                    // appears only at hop 256 still yields null; at most 255 non-root ancestors
                    // are allowed.
                    if (depth == MaxFolderDepth)
                        return null;

                    if (parentFileReferenceNumber == NtfsRootFileReferenceNumber)
                        break;

                    // A missing or non-directory parent breaks the chain, and the path is reported
                    // as unknown (null) rather than partial.
                    NtfsFile* parentFile = FindDirectoryFromFileReferenceNumber(parentFileReferenceNumber);
                    if (parentFile == null)
                        return null;

                    // Only the first hard link of each ancestor is followed.
                    if (parentFile->FilenameStart == null)
                        return null;

                    path = "\\" + parentFile->FilenameStart->GetNameAsString() + path;
                    parentFileReferenceNumber = parentFile->FilenameStart->ParentFileReferenceNumber;
                }

                return path;
            }

            /// <summary>
            /// Same walk as GetPath without building strings; true only when 256 hops pass without
            /// reaching the root, and a broken chain counts as not too deep.
            /// </summary>
            public unsafe bool IsPathTooDeep(NtfsFilename* filename)
            {
                if (filename == null)
                    return false;

                ulong parentFileReferenceNumber = filename->ParentFileReferenceNumber;

                for (uint depth = 0; ; depth++)
                {
                    if (depth == MaxFolderDepth)
                        return true;

                    if (parentFileReferenceNumber == NtfsRootFileReferenceNumber)
                        break;

                    NtfsFile* parentFile = FindDirectoryFromFileReferenceNumber(parentFileReferenceNumber);
                    if (parentFile == null)
                        return false;

                    if (parentFile->FilenameStart == null)
                        return false;

                    parentFileReferenceNumber = parentFile->FilenameStart->ParentFileReferenceNumber;
                }

                return false;
            }
            
            /// <summary>
            /// Wraps the single reference in a one-element array and hands it to the overload
            /// taking an array and the flag.
            /// </summary>
            public DirectoryList FindDirectoryAndSubdirectories(ulong parentFileReferenceNumber,
                bool includeSubdirectories)
            {
                ulong[] parentFileReferenceNumbers = new ulong[1];
                parentFileReferenceNumbers[0] = parentFileReferenceNumber;
                return FindDirectoryAndSubdirectories(parentFileReferenceNumbers, includeSubdirectories);
            }

            /// <summary>
            /// Exact 64-bit match over an array that must already be sorted ascending by full
            /// reference number, not by file ID alone.
            /// </summary>
            private static bool BinarySearchParentFileReferenceNumbers(ulong[] parentFileReferenceNumberArray, ulong fileReferenceNumber)
            {
                ulong min = 0;
                ulong max = (ulong)parentFileReferenceNumberArray.Length;

                while (min < max)
                {
                    ulong mid = min + ((max - min) / 2);
                    if (fileReferenceNumber < parentFileReferenceNumberArray[mid])
                        max = mid;
                    else if (fileReferenceNumber > parentFileReferenceNumberArray[mid])
                        min = mid + 1;
                    else
                        return true;
                }

                return false;
            }

            /// <summary>
            /// Three-way comparer on the 48-bit file ID only, returning -1, 1 or 0, so references
            /// that differ only in sequence bits compare equal.
            /// </summary>
            private static int CompareNtfsFileIDFromFileReferenceNumber(ulong i1, ulong i2)
            {
                ulong fileReferenceNumber1 = GetNtfsFileIDFromFileReferenceNumber(i1);
                ulong fileReferenceNumber2 = GetNtfsFileIDFromFileReferenceNumber(i2);

                if (fileReferenceNumber1 < fileReferenceNumber2) return -1;
                if (fileReferenceNumber1 > fileReferenceNumber2) return 1;
                return 0;
            }

            /// <summary>
            /// Hands on only the first parentFileReferenceNumberCount entries of the array.
            /// </summary>
            public DirectoryList FindDirectoryAndSubdirectories(ulong[] parentFileReferenceNumbers,
                ulong parentFileReferenceNumberCount, bool includeSubdirectories)
            {
                // When the count covers the whole array it is passed on as is, without copying.
                if (parentFileReferenceNumbers.Length == (long)parentFileReferenceNumberCount)
                    return FindDirectoryAndSubdirectories(parentFileReferenceNumbers, includeSubdirectories);

                // A count larger than the array is clamped to the array length, so the copy loop
                // cannot index past the end.
                if (parentFileReferenceNumberCount > (ulong)parentFileReferenceNumbers.Length)
                    parentFileReferenceNumberCount = (ulong)parentFileReferenceNumbers.Length;

                // Example: a length-3 array with count 2 becomes a new 2-element array holding
                // entries 0 and 1.
                ulong[] copy = new ulong[parentFileReferenceNumberCount];
                ulong i;
                for (i = 0; i < parentFileReferenceNumberCount; i++)
                    copy[i] = parentFileReferenceNumbers[i];

                return FindDirectoryAndSubdirectories(copy, includeSubdirectories);
            }

            /// <summary>
            /// Resolves each path to a directory and keeps the found ones packed at the front of
            /// the array, in path order.
            /// </summary>
            public unsafe DirectoryList FindDirectoryAndSubdirectories(string[] parentPaths,
                bool includeSubdirectories)
            {
                ulong[] parentFileReferenceNumberArray = new ulong[parentPaths.Length];
                ulong i;
                ulong parentFileReferenceNumberCount = 0;
                for (i = 0; i < (ulong)parentPaths.Length; i++)
                {
                    // Paths that do not resolve to a directory are skipped, not reported.
                    NtfsFile* ntfsFile = FindDirectoryFromPath(parentPaths[i]);
                    if (ntfsFile != null)
                    {
                        // Writing at the running count rather than at i keeps the found entries
                        // contiguous; with three paths and the middle one missing, the array is
                        // [A, C, 0] and the count is 2.
                        parentFileReferenceNumberArray[parentFileReferenceNumberCount] = ntfsFile->FileReferenceNumber;
                        parentFileReferenceNumberCount++;
                    }
                }

                // The count overload trims the unused tail, so the zero padding never reaches the
                // search.
                return FindDirectoryAndSubdirectories(parentFileReferenceNumberArray,
                    parentFileReferenceNumberCount, includeSubdirectories);
            }
        }

        /// <summary>
        /// A file record; its filename and data-stream lists are singly linked through their Next
        /// pointers and end at null.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
        internal struct NtfsFile // NTFS_FILE
        {
            public ulong                                        FileReferenceNumber;
            public ulong                                        DateModified;
            public unsafe NtfsDataStream*                       DataStreamStart;
            public unsafe NtfsFilename*                         FilenameStart;
            public uint                                         Attributes;
            public uint                                         SecurityID;

            /// <summary>
            /// DateTime.FromFileTime converts to local time and throws ArgumentOutOfRangeException
            /// for negative input.
            /// </summary>
            private static DateTime FileTimeToLocalDateTime(ulong filetime)
            {
                return DateTime.FromFileTime((long) filetime);
            }

            /// <summary>
            /// InvalidDateModified becomes -1 after the cast to long and makes FromFileTime throw,
            /// so compare DateModified with InvalidDateModified before calling this.
            /// </summary>
            public DateTime GetDateModifiedAsDateTime()
            {
                return FileTimeToLocalDateTime(DateModified);
            }
            
            /// <summary>
            /// Sentinel values, all bits set, for a modification time or security ID that is not
            /// available.
            /// </summary>
            public const ulong InvalidDateModified = 0xffffffffffffffff;
            public const uint InvalidSecurityID = 0xffffffff;

            public bool IsDirectory()
            {
                return (Attributes & FileAttributes.Directory) != 0;
            }

            /// <summary>
            /// Counts the linked filenames, which are the file's names or hard links; 0 when
            /// FilenameStart is null.
            /// </summary>
            public unsafe ulong GetFilenameCount()
            {
                ulong filenameCount = 0;
                for (NtfsFilename* filename = FilenameStart; filename != null; filename = filename->Next)
                    filenameCount++;
                return filenameCount;
            }

            // Index is a zero based index thus the count of filenames is the index of the
            // last filename plus one.
            // So any index greater than the filename count will be invalid.

            public unsafe NtfsFilename* GetFilenameFromIndex(ulong index)
            {
                ulong i = index;
                NtfsFilename* filename = FilenameStart;
                // An index equal to the count also yields null, because the walk steps off the
                // last node onto its null Next.
                while (i > 0)
                {
                    if (filename == null)
                        return null;
                    filename = filename->Next;
                    i--;
                }

                return filename;
            }

            /// <summary>
            /// Same zero-based walk as GetFilenameFromIndex, over the data-stream list.
            /// </summary>
            public unsafe NtfsDataStream* GetDataStreamFromIndex(ulong index)
            {
                ulong i = index;
                NtfsDataStream* dataStream = DataStreamStart;
                while (i > 0)
                {
                    if (dataStream == null)
                        return null;
                    dataStream = dataStream->Next;
                    i--;
                }

                return dataStream;
            }

            public unsafe ulong GetDataStreamCount()
            {
                ulong dataStreamCount = 0;
                for (NtfsDataStream* dataStream = DataStreamStart; dataStream != null; dataStream = dataStream->Next)
                    dataStreamCount++;
                return dataStreamCount;
            }

            /// <summary>
            /// Uses only the first filename; null when the file has none.
            /// </summary>
            public unsafe string GetFilenameAsString()
            {
                if (FilenameStart != null)
                    return FilenameStart->GetNameAsString();
                return null;
            }
            
            /// <summary>
            /// Each of these wrappers returns null or false when either the index or the first
            /// filename is missing, and otherwise delegates to the first filename.
            /// </summary>
            public unsafe string GetParentPath(NtfsIndex* ntfsIndex)
            {
                if (ntfsIndex != null && FilenameStart != null)
                    return FilenameStart->GetParentPath(ntfsIndex);
                return null;
            }
            
            public unsafe bool IsParentPathTooDeep(NtfsIndex* ntfsIndex)
            {
                return ntfsIndex != null && FilenameStart != null && FilenameStart->IsParentPathTooDeep(ntfsIndex);
            }

            /// <summary>
            /// Returns 0 when the file has no filename, which never equals a real parent here
            /// because the root reference number is nonzero.
            /// </summary>
            public unsafe ulong GetParentFileReferenceNumber()
            {
                if (FilenameStart != null)
                    return FilenameStart->ParentFileReferenceNumber;
                return 0;
            }

            public unsafe string GetPath(NtfsIndex* ntfsIndex)
            {
                if (ntfsIndex != null && FilenameStart != null)
                    return FilenameStart->GetPath(ntfsIndex);
                return null;
            }

            public unsafe bool IsPathTooDeep(NtfsIndex* ntfsIndex)
            {
                return ntfsIndex != null && FilenameStart != null && ntfsIndex->IsPathTooDeep(FilenameStart);
            }

            /// <summary>
            /// True when the file itself, or any ancestor met before the root, has a file ID below
            /// NtfsFirstUserFileNumber.
            /// </summary>
            public unsafe bool IsSpecialOrInSpecialSubdirectory(NtfsIndex* ntfsIndex)
            {
                if (ntfsIndex != null)
                {
                    // Example: a file whose own ID is 11 is special at once, whoever its parents
                    // are.
                    if (GetNtfsFileIDFromFileReferenceNumber(FileReferenceNumber) < NtfsFirstUserFileNumber)
                        return true;

                    if (FilenameStart != null)
                    {
                        ulong parentFileReferenceNumber = FilenameStart->ParentFileReferenceNumber;

                        for (uint depth = 0; depth < MaxFolderDepth; depth++)
                        {
                            // Must come before the ID test, since the root's file ID after masking
                            // (5) is below 16 and would otherwise mark every ordinary file as
                            // special.
                            if (parentFileReferenceNumber == NtfsRootFileReferenceNumber)
                                break;

                            if (GetNtfsFileIDFromFileReferenceNumber(parentFileReferenceNumber) < NtfsFirstUserFileNumber)
                                return true;

                            // A missing parent, a non-directory parent or a parent without a name
                            // all end the walk with false; running out of the 256 hops also gives
                            // false.
                            NtfsFile* parentFile = ntfsIndex->FindFileFromFileReferenceNumber(parentFileReferenceNumber);
                            if (parentFile == null)
                                return false;
                            if (!parentFile->IsDirectory())
                                return false;
                            if (parentFile->FilenameStart == null)
                                return false;

                            parentFileReferenceNumber = parentFile->FilenameStart->ParentFileReferenceNumber;
                        }
                    }
                }
                return false;
            }

            /// <summary>
            /// Checks only this file's own ID, with no parent walk and no index needed.
            /// </summary>
            public bool IsSpecial()
            {
                if (GetNtfsFileIDFromFileReferenceNumber(FileReferenceNumber) < NtfsFirstUserFileNumber)
                    return true;
                return false;
            }
            
            /// <summary>
            /// Tests the file's attribute bit; NtfsDataStream.IsSparse tests a per-stream flag
            /// instead.
            /// </summary>
            public bool IsSparse()
            {
                return (Attributes & FileAttributes.SparseFile) != 0;
            }

            /// <summary>
            /// Tests the direct parent of every hard link, not deeper ancestors, so a file counts
            /// if any one of its names sits directly in a listed directory.
            /// </summary>
            public unsafe bool IsInDirectoryList(DirectoryList directoryList)
            {
                for (NtfsFilename* filename = FilenameStart; filename != null; filename = filename->Next)
                {
                    if (directoryList.FindDirectoryFromFileReferenceNumber(filename->ParentFileReferenceNumber) != null)
                        return true;
                }
                return false;
            }
            
            /// <summary>
            /// False only when the first filename's parent chain reaches the root within 256 hops;
            /// a null index, a missing name, any broken link or an overlong chain all give true.
            /// </summary>
            public unsafe bool IsOrphanedFile(NtfsIndex* ntfsIndex)
            {
                if (ntfsIndex != null)
                {
                    if (FilenameStart == null)
                        return true;

                    ulong parentFileReferenceNumber = FilenameStart->ParentFileReferenceNumber;

                    for (uint depth = 0; depth < MaxFolderDepth; depth++)
                    {
                        if (parentFileReferenceNumber == NtfsRootFileReferenceNumber)
                            return false;

                        // The lookup needs the exact sequence number, so a parent that was deleted
                        // and its record reused shows up as null here and makes the file orphaned.
                        NtfsFile* parentFile = ntfsIndex->FindFileFromFileReferenceNumber(parentFileReferenceNumber);
                        if (parentFile == null)
                            return true;
                        if (!parentFile->IsDirectory())
                            return true;
                        if (parentFile->FilenameStart == null)
                            return true;

                        parentFileReferenceNumber = parentFile->FilenameStart->ParentFileReferenceNumber;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Bit values are those of the Win32 FILE_ATTRIBUTE_ flags and are tested against
        /// NtfsFile.Attributes.
        /// </summary>
        internal static class FileAttributes
        {
            public const uint ReadOnly = 0x1;
            public const uint Hidden = 0x2;
            public const uint System = 0x4;
            public const uint Directory = 0x10;
            public const uint Archive = 0x20;
            public const uint Device = 0x40;
            public const uint Normal = 0x80;
            public const uint Temporary = 0x100;
            public const uint SparseFile = 0x200;
            public const uint ReparsePoint = 0x400;
            public const uint Compressed = 0x800;
            public const uint Offline = 0x1000;
            public const uint NotContentIndexed = 0x2000;
            public const uint Encrypted = 0x4000;
        }

        /// <summary>
        /// Fixed-capacity list of directory pointers that is binary-searched by file ID, so entries
        /// must be added in ascending file-ID order.
        /// </summary>
        internal class DirectoryList
        {
            /// <summary>
            /// Only the first _count slots are meaningful; the rest stay null until Compact trims
            /// them away.
            /// </summary>
            private unsafe NtfsFile*[]                  _indexes;
            private ulong                               _count;

            public unsafe DirectoryList(ulong maxCount)
            {
                _indexes = new NtfsFile *[maxCount];
                _count = 0;
            }

            /// <summary>
            /// Add beyond the capacity set in the constructor is dropped without any error or
            /// signal.
            /// </summary>
            public unsafe void Add(NtfsFile* file)
            {
                if (_count < (ulong)_indexes.LongLength)
                {
                    _indexes[_count] = file;
                    _count++;
                }
            }

            /// <summary>
            /// Replaces the backing array with one exactly _count long, freeing unused slots; later
            /// Adds are then dropped because the list is full.
            /// </summary>
            public unsafe void Compact()
            {
                if (_count < (ulong)_indexes.LongLength)
                {
                    NtfsFile*[] temp = new NtfsFile *[_count];
                    for(ulong i = 0; i < _count; i++)
                        temp[i] = _indexes[i];
                    _indexes = temp;
                }
            }

            /// <summary>
            /// Same ID-then-exact-reference search as NtfsIndex.FindFileFromFileReferenceNumber,
            /// restricted to the first _count entries.
            /// </summary>
            public unsafe NtfsFile* FindDirectoryFromFileReferenceNumber(ulong fileReferenceNumber)
            {
                ulong min = 0;
                ulong max = _count;
                ulong fileID = GetNtfsFileIDFromFileReferenceNumber(fileReferenceNumber);

                while (min < max)
                {
                    ulong mid = min + ((max - min) / 2);
                    NtfsFile* file = _indexes[mid];
                    ulong fileIDIndex = GetNtfsFileIDFromFileReferenceNumber(file->FileReferenceNumber);
                    if (fileID < fileIDIndex)
                        max = mid;
                    else if (fileID > fileIDIndex)
                        min = mid + 1;
                    else if (file->FileReferenceNumber == fileReferenceNumber)
                        return file;
                    else
                        break;
                }

                return null;
            }

            /// <summary>
            /// Accepts any entry whose 48-bit ID matches, whatever its sequence bits.
            /// </summary>
            public unsafe NtfsFile* FindDirectoryFromFileID(ulong fileID)
            {
                ulong min = 0;
                ulong max = _count;

                while (min < max)
                {
                    ulong mid = min + ((max - min) / 2);
                    NtfsFile* file = _indexes[mid];
                    ulong fileIDIndex = GetNtfsFileIDFromFileReferenceNumber(file->FileReferenceNumber);
                    if (fileID < fileIDIndex)
                        max = mid;
                    else if (fileID > fileIDIndex)
                        min = mid + 1;
                    else
                        return file;
                }

                return null;
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
        internal partial struct NtfsFilename // NTFS_FILENAME
        {
            /// <summary>
            /// Full reference number, sequence bits included, of the directory that holds this
            /// name.
            /// </summary>
            public ulong                                        ParentFileReferenceNumber;
            public unsafe NtfsFilename*                         Next;

            public byte                                         Flags;
            /// <summary>
            /// Length in characters: bytes when the AllAscii flag is set, UTF-16 units otherwise;
            /// being a byte, it is at most 255.
            /// </summary>
            public byte                                         NameLength;

            public bool IsAllAscii()
            {
                if ((Flags & NtfsFilenameFlag.AllAscii) != 0)
                    return true;
                return false;
            }

            public bool IsUserFilterMatch()
            {
                if ((Flags & NtfsFilenameFlag.UserFilterMatch) != 0)
                    return true;
                return false;
            }

            /// <summary>
            /// A null or empty term matches every name; otherwise both strings are lowercased and
            /// tested with an ordinal substring check.
            /// </summary>
            public bool IsSearchTermMatch(string searchTerm)
            {
                if (string.IsNullOrEmpty(searchTerm))
                    return true;

                string name = GetNameAsString();
                if (name == null)
                    return false;
                // ToLower uses the current culture, so the same name and term can match
                // differently under different locales.
                name = name.ToLower();
                searchTerm = searchTerm.ToLower();
                return name.Contains(searchTerm);
            }

            /// <summary>
            /// The AllAscii flag decides whether the name bytes are read as one byte per character
            /// or as UTF-16, and NameLength counts in that unit.
            /// </summary>
            public unsafe string GetNameAsString()
            {
                if ((Flags & NtfsFilenameFlag.AllAscii) != 0)
                    return Marshal.PtrToStringAnsi(new System.IntPtr(GetNameAsPointer()), NameLength);
                else
                    return Marshal.PtrToStringUni(new System.IntPtr(GetNameAsPointer()), NameLength);
            }
            
            /// <summary>
            /// Returns the path of the directory containing this name, "\" when that directory is
            /// the root, and null when it cannot be found or has no name.
            /// </summary>
            public unsafe string GetParentPath(NtfsIndex* ntfsIndex)
            {
                if (ntfsIndex != null)
                {
                    NtfsFile* parentFile = ntfsIndex->FindDirectoryFromFileReferenceNumber(ParentFileReferenceNumber);
                    if (parentFile != null)
                    {
                        // The root has no path segment of its own, so it is answered here before
                        // GetPath would try to prepend its name.
                        if (parentFile->FileReferenceNumber == NtfsRootFileReferenceNumber)
                            return "\\";
                        if (parentFile->FilenameStart != null)
                            return ntfsIndex->GetPath(parentFile->FilenameStart);
                    }
                }
                return null;
            }

            /// <summary>
            /// Mirrors GetParentPath: the root parent counts as not too deep, and otherwise the
            /// parent's first filename goes through the depth walk.
            /// </summary>
            public unsafe bool IsParentPathTooDeep(NtfsIndex* ntfsIndex)
            {
                if (ntfsIndex != null)
                {
                    NtfsFile* parentFile = ntfsIndex->FindDirectoryFromFileReferenceNumber(ParentFileReferenceNumber);
                    if (parentFile != null)
                    {
                        if (parentFile->FileReferenceNumber == NtfsRootFileReferenceNumber)
                            return false;
                        if (parentFile->FilenameStart != null)
                            return ntfsIndex->IsPathTooDeep(parentFile->FilenameStart);
                    }
                }
                return false;
            }

            public unsafe string GetPath(NtfsIndex* ntfsIndex)
            {
                // fixed is required to take the address of this, which the compiler treats as
                // possibly movable.
                if (ntfsIndex != null)
                    fixed (NtfsFilename* filename = &this)
                        return ntfsIndex->GetPath(filename);
                return null;
            }

            /// <summary>
            /// True when parentFileReferenceNumberSearch is this name's direct parent or any
            /// ancestor reached by following first filenames, checked by exact 64-bit match.
            /// </summary>
            public unsafe bool IsInDirectoryOrSubdirectory(NtfsIndex* ntfsIndex, ulong parentFileReferenceNumberSearch)
            {
                if (ntfsIndex != null)
                {
                    // The direct parent is tested before any lookup, so it matches even when the
                    // parent is not present in the index.
                    if (ParentFileReferenceNumber == parentFileReferenceNumberSearch)
                        return true;

                    NtfsFile* parentFile = ntfsIndex->FindFileFromFileReferenceNumber(ParentFileReferenceNumber);

                    ulong depth = 0;
                    // A missing or non-directory ancestor, a nameless ancestor, reaching the root
                    // or 256 hops all end with false.
                    while (parentFile != null)
                    {
                        if (depth == MaxFolderDepth)
                            return false;
                        if (!parentFile->IsDirectory())
                            return false;
                        if (parentFile->FilenameStart == null)
                            return false;
                        if (parentFile->FilenameStart->ParentFileReferenceNumber == parentFileReferenceNumberSearch)
                            return true;
                        if (parentFile->FilenameStart->ParentFileReferenceNumber == NtfsRootFileReferenceNumber)
                            return false;
                        parentFile =
                            ntfsIndex->FindFileFromFileReferenceNumber(
                                parentFile->FilenameStart->ParentFileReferenceNumber);
                        depth++;
                    }
                }
                return false;
            }
        }

        internal static class NtfsFilenameFlag
        {
            public const byte AllAscii = 0x1;
            public const byte UserFilterMatch = 0x2;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
        internal partial struct NtfsDataStream // NTFS_DATA_STREAM
        {
            /// <summary>
            /// Logical length of the stream in bytes.
            /// </summary>
            public ulong                                        FileSize;
            /// <summary>
            /// Holds the valid data size for nonresident streams and a byte offset for resident
            /// ones; read it through GetValidSize or GetByteOffset.
            /// </summary>
            public ulong                                        ValidSizeOrByteOffset;
            public unsafe NtfsDataStream*                       Next;
            public unsafe NtfsExtendedDataRun*                  ExtendedDataRunStart;
            public uint                                         MappingPairsSize;
            public byte                                         Flags;
            public byte                                         NameLength;

            public bool IsNonresident()
            {
                if ((Flags & NtfsDataStreamFlag.Nonresident) != 0)
                    return true;
                return false;
            }

            /// <summary>
            /// Resident streams report their stored offset; nonresident ones always report 0.
            /// </summary>
            public ulong GetByteOffset()
            {
                if ((Flags & NtfsDataStreamFlag.Nonresident) != 0)
                    return 0;
                return ValidSizeOrByteOffset;
            }

            /// <summary>
            /// Nonresident streams report the stored valid size; resident ones have no separate
            /// value, so FileSize is used.
            /// </summary>
            public ulong GetValidSize()
            {
                if ((Flags & NtfsDataStreamFlag.Nonresident) != 0)
                    return ValidSizeOrByteOffset;
                return FileSize;
            }

            public bool IsCompressed()
            {
                if ((Flags & NtfsDataStreamFlag.Compressed) != 0)
                    return true;
                return false;
            }

            public bool IsEncrypted()
            {
                if ((Flags & NtfsDataStreamFlag.Encrypted) != 0)
                    return true;
                return false;
            }

            public bool IsSparse()
            {
                if ((Flags & NtfsDataStreamFlag.Sparse) != 0)
                    return true;
                return false;
            }

            public unsafe string GetNameAsString()
            {
                return Marshal.PtrToStringUni(new System.IntPtr(GetNameAsWcharPointer()), NameLength);
            }

            /// <summary>
            /// Mapping-pair bytes follow the stream's UTF-16 name directly, so they start
            /// NameLength times 2 bytes past the name pointer.
            /// </summary>
            public unsafe byte* GetMappingPairs()
            {
                return (byte*)GetNameAsWcharPointer() + (NameLength * 2);
            }

            public unsafe ulong GetExtendedDataRunCount()
            {
                ulong extendedDataRunCount = 0;
                for (NtfsExtendedDataRun* extendedDataRun = ExtendedDataRunStart;
                    extendedDataRun != null;
                    extendedDataRun = extendedDataRun->Next)
                    extendedDataRunCount++;
                return extendedDataRunCount;
            }

            /// <summary>
            /// Starts decoding at this stream's own mapping pairs, then continues into
            /// ExtendedDataRunStart and its successors as each buffer runs out.
            /// </summary>
            public unsafe bool FindFirstMappingPair(out NtfsMappingPairFindHandle mappingPairFindHandle,
                out NtfsMappingPair mappingPair)
            {
                NtfsMappingPairFindHandle.Initialize(out mappingPairFindHandle, GetMappingPairs(), MappingPairsSize, 
                    ExtendedDataRunStart);
                return mappingPairFindHandle.FindNextMappingPair(out mappingPair);
            }
            
            /// <summary>
            /// Counts decoded pairs across the stream's own buffer and all extended runs; 0 if the
            /// first decode fails.
            /// </summary>
            public ulong GetTotalMappingPairCount()
            {
                ulong mappingPairCount = 0;
                NtfsMappingPairFindHandle mappingPairFindHandle;
                NtfsMappingPair mappingPair;
                if (FindFirstMappingPair(out mappingPairFindHandle, out mappingPair))
                {
                    do
                    {
                        mappingPairCount++;
                    } while (mappingPairFindHandle.FindNextMappingPair(out mappingPair));
                }
                return mappingPairCount;
            }

            public ulong GetTotalMappingPairClusterCount()
            {
                ulong mappingPairClusterCount = 0;
                NtfsMappingPairFindHandle mappingPairFindHandle;
                NtfsMappingPair mappingPair;
                if (FindFirstMappingPair(out mappingPairFindHandle, out mappingPair))
                {
                    do
                    {
                        // Counts every run, including those with LogicalClusterNumber 0 that have
                        // no disk location.
                        mappingPairClusterCount += mappingPair.ClusterCount;
                    } while (mappingPairFindHandle.FindNextMappingPair(out mappingPair));
                }
                return mappingPairClusterCount;
            }

            /// <summary>
            /// Skips pairs reported with LogicalClusterNumber 0, so this plus
            /// GetUninitializedClusterCount equals GetTotalMappingPairClusterCount.
            /// </summary>
            public ulong GetTotalMappingPairAllocatedClusterCount()
            {
                ulong mappingPairAllocatedClusterCount = 0;
                NtfsMappingPairFindHandle mappingPairFindHandle;
                NtfsMappingPair mappingPair;
                if (FindFirstMappingPair(out mappingPairFindHandle, out mappingPair))
                {
                    do
                    {
                        if (mappingPair.LogicalClusterNumber != 0)
                            mappingPairAllocatedClusterCount += mappingPair.ClusterCount;
                    } while (mappingPairFindHandle.FindNextMappingPair(out mappingPair));
                }
                return mappingPairAllocatedClusterCount;
            }

            /// <summary>
            /// Sums raw mapping-pair byte sizes of the stream and all extended runs without
            /// decoding them.
            /// </summary>
            public unsafe ulong GetTotalMappingPairSize()
            {
                ulong mappingPairSize = MappingPairsSize;
                for (NtfsExtendedDataRun* extendedDataRun = ExtendedDataRunStart;
                    extendedDataRun != null;
                    extendedDataRun = extendedDataRun->Next)
                    mappingPairSize += extendedDataRun->MappingPairsSize;
                return mappingPairSize;
            }

            /// <summary>
            /// True when the decoded runs leave a gap in virtual cluster numbers or cover fewer
            /// bytes than offset plus valid size.
            /// </summary>
            public bool IsMissingVirtualClusterNumber(uint bytesPerCluster)
            {
                NtfsMappingPairFindHandle mappingPairFindHandle;
                NtfsMappingPair mappingPair;
                // Each run must start exactly where the previous one ended; example: runs at VCN 0
                // for 4 clusters and VCN 4 for 2 clusters leave 6 here.
                ulong virtualClusterToMatch = 0;
                if (FindFirstMappingPair(out mappingPairFindHandle, out mappingPair))
                {
                    do
                    {
                        if (mappingPair.VirtualClusterNumber != virtualClusterToMatch)
                        {
                            return true;
                        }

                        virtualClusterToMatch += mappingPair.ClusterCount;
                    } while (mappingPairFindHandle.FindNextMappingPair(out mappingPair));
                }

                // For nonresident streams the offset is 0, so this is just the valid size.
                ulong requiredSize = GetByteOffset() + GetValidSize();
                // Continuing the example, with 4096 bytes per cluster the runs cover 24576 bytes,
                // so any valid size above that returns true.
                if (virtualClusterToMatch*bytesPerCluster < requiredSize)
                {
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Sums clusters in runs reported with LogicalClusterNumber 0, which the decoder uses
            /// for runs without an offset field.
            /// </summary>
            public ulong GetUninitializedClusterCount()
            {
                NtfsMappingPairFindHandle mappingPairFindHandle;
                NtfsMappingPair mappingPair;
                ulong uninitializedClusterCount = 0;
                if (FindFirstMappingPair(out mappingPairFindHandle, out mappingPair))
                {
                    do
                    {
                        if (mappingPair.LogicalClusterNumber == 0)
                            uninitializedClusterCount += mappingPair.ClusterCount;
                    } while (mappingPairFindHandle.FindNextMappingPair(out mappingPair));
                }
                return uninitializedClusterCount;
            }
        }

        internal static class NtfsDataStreamFlag
        {
            public const byte Nonresident = 0x1;
            public const byte Compressed = 0x2;
            public const byte Encrypted = 0x4;
            public const byte Sparse = 0x8;
        }
        
        /// <summary>
        /// One decoded run: ClusterCount clusters starting at VirtualClusterNumber in the stream
        /// and at LogicalClusterNumber on the volume, or 0 when the run has no location.
        /// </summary>
        internal struct NtfsMappingPair
        {
            public ulong VirtualClusterNumber;
            public ulong LogicalClusterNumber;
            public ulong ClusterCount;
        }

        /// <summary>
        /// Cursor over mapping-pair bytes that carries the running virtual and logical cluster
        /// numbers between calls; create it with Initialize or NtfsDataStream.FindFirstMappingPair.
        /// </summary>
        internal struct NtfsMappingPairFindHandle
        {
            /// <summary>
            /// Next unread byte in the current buffer.
            /// </summary>
            private unsafe byte* _currentMappingPairsPointer;
            private ulong _currentVirtualClusterNumber;
            /// <summary>
            /// Logical cluster numbers are stored as signed deltas from the previous run, so the
            /// running value must persist across calls.
            /// </summary>
            private ulong _currentLogicalClusterNumber;
            private unsafe NtfsExtendedDataRun* _nextExtendedDataRun;
            /// <summary>
            /// Bytes still unread in the current buffer; decoding never reads past this count.
            /// </summary>
            private uint _currentMappingPairsRun;

            /// <summary>
            /// Decodes one pair: a head byte whose low nibble is the byte count of the length field
            /// and whose high nibble is the byte count of the signed offset field, followed by
            /// those two fields.
            /// </summary>
            private unsafe bool FindNextMappingPairInCurrentDataRun(out NtfsMappingPair mappingPair)
            {
                // Every failure path zeroes the output and returns false, which makes
                // FindNextMappingPair move on to the next extended run.
                if (_currentMappingPairsRun < 1)
                {
                    mappingPair.VirtualClusterNumber = 0;
                    mappingPair.LogicalClusterNumber = 0;
                    mappingPair.ClusterCount = 0;
                    return false;
                }

                byte headByte = *_currentMappingPairsPointer;
                // A zero head byte ends the list within this buffer.
                if (headByte == 0)
                {
                    mappingPair.VirtualClusterNumber = 0;
                    mappingPair.LogicalClusterNumber = 0;
                    mappingPair.ClusterCount = 0;
                    return false;
                }

                // Example: head byte 0x21 gives a 1-byte length and a 2-byte offset.
                uint lengthCount = (headByte & 0xFu);
                uint offsetCount = (uint)(headByte >> 4);

                // Fields wider than 8 bytes cannot fit the 64-bit targets and are rejected before
                // any field byte is read.
                if (lengthCount > sizeof (ulong))
                {
                    mappingPair.VirtualClusterNumber = 0;
                    mappingPair.LogicalClusterNumber = 0;
                    mappingPair.ClusterCount = 0;
                    return false;
                }

                if (offsetCount > sizeof (long))
                {
                    mappingPair.VirtualClusterNumber = 0;
                    mappingPair.LogicalClusterNumber = 0;
                    mappingPair.ClusterCount = 0;
                    return false;
                }

                _currentMappingPairsPointer++;
                _currentMappingPairsRun--;

                // Checks that the whole length field lies within the remaining bytes before
                // copying it.
                if (_currentMappingPairsRun < lengthCount)
                {
                    mappingPair.VirtualClusterNumber = 0;
                    mappingPair.LogicalClusterNumber = 0;
                    mappingPair.ClusterCount = 0;
                    return false;
                }

                ulong clusterCount = 0;
                {
                    byte* bytePointer = (byte*) &clusterCount;
                    // Copies the field bytes into the lowest-addressed bytes of clusterCount,
                    // which on a little-endian machine are the low-order bytes; example: a 1-byte
                    // field of 0x10 gives 16 clusters.
                    for(uint i = lengthCount; i > 0; i--)
                    {
                        *bytePointer = *_currentMappingPairsPointer;
                        bytePointer++;
                        _currentMappingPairsPointer++;
                    }
                }
                _currentMappingPairsRun -= lengthCount;

                // An offset field of size 0 leaves the delta at 0 and the running logical cluster
                // number unchanged.
                long clusterDelta = 0;
                if (offsetCount > 0)
                {
                    // Checks that the offset field fits the remaining bytes.
                    if (_currentMappingPairsRun < offsetCount)
                    {
                        mappingPair.VirtualClusterNumber = 0;
                        mappingPair.LogicalClusterNumber = 0;
                        mappingPair.ClusterCount = 0;
                        return false;
                    }

                    // if high bit set, make it all bits set to sign extend cluster delta
                    clusterDelta = (((*(_currentMappingPairsPointer + offsetCount - 1) & 0x80) != 0) ? ~0 : 0);

                    // Overwrites only the low bytes of the preset value; example: bytes 0x00, 0xFF
                    // on top of all ones give 0xFFFFFFFFFFFFFF00, which is -256.
                    byte* bytePointer = (byte*)&clusterDelta;
                    for (uint i = offsetCount; i > 0; i--)
                    {
                        *bytePointer = *_currentMappingPairsPointer;
                        bytePointer++;
                        _currentMappingPairsPointer++;
                    }
                    _currentMappingPairsRun -= offsetCount;
                    
                    // Applies the signed delta to the running logical cluster number; example:
                    // starting at 0, a delta of 256 places the run at cluster 256.
                    _currentLogicalClusterNumber = (ulong) ((long) _currentLogicalClusterNumber + clusterDelta);
                }

                mappingPair.VirtualClusterNumber = _currentVirtualClusterNumber;
                // A zero delta, whether the offset field is absent or encodes 0, reports logical
                // cluster 0, which the cluster-count methods treat as unallocated.
                mappingPair.LogicalClusterNumber = (ulong)((clusterDelta != 0) ? _currentLogicalClusterNumber : 0);
                mappingPair.ClusterCount = clusterCount;
                // The next run starts where this one ends: with the 0x21 example, virtual cluster
                // 0 plus 16 moves the next run to 16.
                _currentVirtualClusterNumber += clusterCount;
                return true;
            }

            /// <summary>
            /// Keeps trying the current buffer and, once it is exhausted or fails, switches to the
            /// next extended run, until a pair is decoded or no runs remain.
            /// </summary>
            public unsafe bool FindNextMappingPair(out NtfsMappingPair mappingPair)
            {
                for (;;)
                {
                    if (FindNextMappingPairInCurrentDataRun(out mappingPair))
                        return true;

                    if (_nextExtendedDataRun == null)
                        return false;
                    
                    // Each extended run restarts at its own stored starting virtual cluster
                    // number.
                    _currentMappingPairsPointer = _nextExtendedDataRun->GetMappingPairs();
                    _currentMappingPairsRun = _nextExtendedDataRun->MappingPairsSize;
                    _currentVirtualClusterNumber = _nextExtendedDataRun->VirtualClusterNumber;
                    // The logical delta chain restarts at 0 in each extended run, so its first
                    // offset is taken as absolute.
                    _currentLogicalClusterNumber = 0;
                    _nextExtendedDataRun = _nextExtendedDataRun->Next;
                }
            }
            
            /// <summary>
            /// Out parameter so every field is set before use; a null mappingPairs buffer is
            /// treated as empty, and decoding then goes straight to the extended runs.
            /// </summary>
            public static unsafe void Initialize(out NtfsMappingPairFindHandle mappingPairFindHandle,
                byte* mappingPairs, uint mappingPairsSize, NtfsExtendedDataRun* extendedDataRunStart)
            {
                mappingPairFindHandle._currentMappingPairsPointer = mappingPairs;
                mappingPairFindHandle._nextExtendedDataRun = extendedDataRunStart;
                if (mappingPairs != null)
                    mappingPairFindHandle._currentMappingPairsRun = (uint)mappingPairsSize;
                else
                    mappingPairFindHandle._currentMappingPairsRun = 0;
                mappingPairFindHandle._currentVirtualClusterNumber = 0;
                mappingPairFindHandle._currentLogicalClusterNumber = 0;
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
        internal partial struct NtfsExtendedDataRun // NTFS_EXTENDED_DATA_RUN
        {
            /// <summary>
            /// Virtual cluster number at which this run's mapping pairs start.
            /// </summary>
            public ulong                                        VirtualClusterNumber;
            public unsafe NtfsExtendedDataRun*                  Next;
            public uint                                         MappingPairsSize;
        }

        /// <summary>
        /// The debug flag selects the debug import; both imports bind the same native export.
        /// </summary>
        static internal unsafe Index* GetDataClusters(string volumeName,
            ulong allocationLimit, bool debug)
        {
            if (debug)
            {
                return UnsafeNativeMethods.GetDataClustersDebug(volumeName, allocationLimit);
            }
            return UnsafeNativeMethods.GetDataClusters(volumeName, allocationLimit); 
        }

        /// <summary>
        /// A null pointer returns 0 without calling into the native library.
        /// </summary>
        static internal unsafe uint FreeDataClusters(Index* dataClusters, bool debug)
        {
            if (dataClusters != null)
            {
                if (debug)
                {
                    return UnsafeNativeMethods.FreeDataClustersDebug(dataClusters);
                }
                return UnsafeNativeMethods.FreeDataClusters(dataClusters);
            }
            return 0;
        }

        /// <summary>
        /// The file ID is the low 48 bits of a reference number; example: 0x0003000000000020 gives
        /// 0x20.
        /// </summary>
        static internal ulong GetNtfsFileIDFromFileReferenceNumber(ulong fileReferenceNumber)
        {
            return fileReferenceNumber & 0xffffffffffff;
        }
        
        /// <summary>
        /// The upper 16 bits; example: 0x0003000000000020 gives 3.
        /// </summary>
        static internal ulong GetNtfsFileSequenceNumberFromFileReferenceNumber(ulong fileReferenceNumber)
        {
            return fileReferenceNumber >> 48;
        }

        /// <summary>
        /// True when the size bytes starting at fileRecordPointer lie wholly inside a buffer of
        /// bytesPerFileRecord bytes starting at fileRecordBuffer.
        /// </summary>
        static private unsafe bool CheckNtfsFileRecordAccess(byte* fileRecordBuffer, uint bytesPerFileRecord,
            byte* fileRecordPointer, uint size)
        {
            // An empty access is accepted wherever the pointer points.
            if (size == 0)
                return true;
            
            if (fileRecordPointer >= fileRecordBuffer)
            {
                ulong offset = (ulong) (fileRecordPointer - fileRecordBuffer);
                // Bounding offset and size separately first keeps the later sum small; example:
                // with 1024-byte records, offset 1000 and size 24 end at 1024 and pass, while size
                // 25 fails.
                if (offset <= bytesPerFileRecord && size <= bytesPerFileRecord)
                {
                    ulong end = offset + size;
                    if (end < offset)
                    {
                        // overflow
                        return false;
                    }
                    if (end <= bytesPerFileRecord)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Outcome codes for restoring update-sequence data in a file record.
        /// </summary>
        internal enum FixNtfsFileRecordUpdateSequenceResult
        {
            Success = 0x0,
            NotFile = 0x1,
            BadAccess = 0x2,
            NoMatch = 0x3,
            InvalidBuffer = 0x4,
        }

        /// <summary>
        /// Codes stored in LogItem.Type: 0 and 1 are informational and warning entries, the rest
        /// name specific error conditions.
        /// </summary>
        internal static class LogType
        {
            public const uint Info = 0x0;
            public const uint Warning = 0x1;
            public const uint ErrorOutOfMemory = 0x2;
            public const uint ErrorTooManyErrors = 0x3;
            public const uint ErrorVolumeNameTooLong = 0x4;
            public const uint ErrorVolumeGuidTooLong = 0x5;
            public const uint ErrorInvalidBytesPerSector = 0x6;
            public const uint ErrorInvalidVolumeGuid = 0x7;
            public const uint ErrorFailedToReadBootSector = 0x8;
            public const uint ErrorFailedToOpenVolumeGuid = 0x9;
            public const uint ErrorUnknownVolumeSignature = 0xa;
            public const uint ErrorNoMftFileRecords = 0xb;
            public const uint ErrorMissingMftData = 0xc;
            public const uint ErrorFailedToSeekMft = 0xd;
            public const uint ErrorExtraMftData = 0xe;
            public const uint ErrorFailedToReadMft = 0xf;
            public const uint ErrorInvalidMftAccess = 0x10;
            public const uint ErrorUnsupportedMftMappingPairsFormat = 0x11;
            public const uint ErrorRestoreMftUpdateSequenceData = 0x12;
            public const uint ErrorResidentMftData = 0x13;
            public const uint ErrorDuplicatedMftDataRun = 0x14;
            public const uint ErrorInvalidBytesPerFileRecord = 0x15;
            public const uint ErrorInvalidBytesPerCluster = 0x16;
            public const uint ErrorExtraStandardInformation = 0x17;
            public const uint ErrorMissingBaseFileRecord = 0x18;
            public const uint ErrorMissingData = 0x19;
            public const uint ErrorMissingStandardInformation = 0x1a;
            public const uint ErrorInvalidFileRecordAccess = 0x1b;
            public const uint ErrorInvalidMftFileRecordData = 0x1c;
            public const uint ErrorInvalidFileRecordData = 0x1d;
            public const uint ErrorNonresidentStandardInformation = 0x1e;
            public const uint ErrorNonresidentFilename = 0x1f;
            public const uint ErrorExtraResidentData = 0x20;
            public const uint ErrorUnsupportedMappingPairsFormat = 0x21;
            public const uint ErrorDuplicatedDataRun = 0x22;
            public const uint ErrorMissingDataStream = 0x23;
            public const uint ErrorRestoreUpdateSequenceData = 0x24;
            public const uint ErrorExceededAllocationLimit = 0x25;
            public const uint ErrorInvalidDataRunAccess = 0x28;
            public const uint ErrorVolumeNameIsNull = 0x2B;
        }
    }
}
