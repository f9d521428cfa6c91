using System;

namespace Lannoto.WindowsAgent.Providers.NTFSParser
{
    /// <summary>
    /// The half of the native index types that reaches data stored inline after each record
    /// (names, messages, mapping pairs) and the directory lookups built on the file table.
    /// </summary>
    static partial class NtfsParserHelper
    {
        internal enum Version : uint
        {
            Version2 = CurrentVersion
        }

        internal enum Type : uint
        {
            Ntfs = IndexType.Ntfs
        }

        internal partial struct Index
        {
            /// <summary>
            /// Only valid when Type is Ntfs: the NTFS index starts with this header.
            /// </summary>
            public unsafe NtfsIndex* GetNtfsIndex()
            {
                fixed (Index* index = &this)
                    return (NtfsIndex*)index;
            }
        }

        internal partial struct LogItem
        {
            /// <summary>
            /// The UTF-16 message of MessageLength characters follows the record.
            /// </summary>
            public unsafe char* GetMessageAsWcharPointer()
            {
                fixed (LogItem* item = &this)
                    return (char*)(item + 1);
            }
        }

        internal partial struct NtfsFilename
        {
            /// <summary>
            /// The name follows the record: one byte a character when AllAscii is set, else UTF-16.
            /// </summary>
            public unsafe byte* GetNameAsPointer()
            {
                fixed (NtfsFilename* filename = &this)
                    return (byte*)(filename + 1);
            }
        }

        internal partial struct NtfsDataStream
        {
            /// <summary>
            /// The UTF-16 stream name follows the record, then the mapping pairs.
            /// </summary>
            public unsafe char* GetNameAsWcharPointer()
            {
                fixed (NtfsDataStream* dataStream = &this)
                    return (char*)(dataStream + 1);
            }
        }

        internal partial struct NtfsExtendedDataRun
        {
            /// <summary>
            /// MappingPairsSize bytes of mapping pairs follow the record.
            /// </summary>
            public unsafe byte* GetMappingPairs()
            {
                fixed (NtfsExtendedDataRun* extendedDataRun = &this)
                    return (byte*)(extendedDataRun + 1);
            }
        }

        internal partial struct NtfsIndex
        {
            /// <summary>
            /// Resolves a volume-relative path such as "\Data\Logs" one component at a time,
            /// matching any of a directory's names without regard to case. "\" is the root.
            /// </summary>
            public unsafe NtfsFile* FindDirectoryFromPath(string path)
            {
                NtfsFile* directory = FindDirectoryFromFileReferenceNumber(NtfsRootFileReferenceNumber);
                if (path == null)
                    return null;

                foreach (string name in path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (directory == null)
                        return null;

                    NtfsFile* child = null;
                    for (ulong i = 0; i < FileCount && child == null; i++)
                    {
                        NtfsFile* file = FileIndexes[i];
                        if (!file->IsDirectory() || file->FileReferenceNumber == NtfsRootFileReferenceNumber)
                            continue;

                        for (NtfsFilename* filename = file->FilenameStart; filename != null; filename = filename->Next)
                        {
                            if (filename->ParentFileReferenceNumber == directory->FileReferenceNumber
                                && string.Equals(filename->GetNameAsString(), name, StringComparison.OrdinalIgnoreCase))
                            {
                                child = file;
                                break;
                            }
                        }
                    }

                    directory = child;
                }

                return directory;
            }

            /// <summary>
            /// The directories that are reserved NTFS records (other than the root) or lie under
            /// one, in file ID order.
            /// </summary>
            public unsafe DirectoryList FindSpecialSubdirectories()
            {
                fixed (NtfsIndex* ntfsIndex = &this)
                {
                    var list = new DirectoryList(FileCount);
                    for (ulong i = 0; i < FileCount; i++)
                    {
                        NtfsFile* file = FileIndexes[i];
                        if (file->IsDirectory() && file->FileReferenceNumber != NtfsRootFileReferenceNumber
                            && file->IsSpecialOrInSpecialSubdirectory(ntfsIndex))
                            list.Add(file);
                    }

                    return list;
                }
            }

            /// <summary>
            /// The given directories and, when asked, every directory below them, in file ID
            /// order as DirectoryList needs.
            /// </summary>
            public unsafe DirectoryList FindDirectoryAndSubdirectories(ulong[] parentFileReferenceNumbers, bool includeSubdirectories)
            {
                ulong[] parents = (ulong[])parentFileReferenceNumbers.Clone();
                Array.Sort(parents);

                var list = new DirectoryList(FileCount);
                for (ulong i = 0; i < FileCount; i++)
                {
                    NtfsFile* file = FileIndexes[i];
                    if (!file->IsDirectory())
                        continue;

                    if (BinarySearchParentFileReferenceNumbers(parents, file->FileReferenceNumber))
                    {
                        list.Add(file);
                        continue;
                    }

                    if (!includeSubdirectories || file->FileReferenceNumber == NtfsRootFileReferenceNumber)
                        continue;

                    NtfsFile* ancestor = file;
                    for (ulong depth = 0; depth < MaxFolderDepth && ancestor != null && ancestor->FilenameStart != null; depth++)
                    {
                        ulong parentFileReferenceNumber = ancestor->FilenameStart->ParentFileReferenceNumber;
                        if (BinarySearchParentFileReferenceNumbers(parents, parentFileReferenceNumber))
                        {
                            list.Add(file);
                            break;
                        }

                        if (parentFileReferenceNumber == NtfsRootFileReferenceNumber)
                            break;

                        ancestor = FindDirectoryFromFileReferenceNumber(parentFileReferenceNumber);
                    }
                }

                return list;
            }
        }
    }
}
