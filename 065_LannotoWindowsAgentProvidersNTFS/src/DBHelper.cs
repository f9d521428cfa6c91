/*
 * Writes an in-memory index to an output stream and rebuilds it from an input stream into pool
 * memory. The index is a header, a singly linked list of log items and, for the NTFS type, an
 * array of files. Each file owns linked lists of filenames and data streams, and each data stream
 * owns a list of extended data runs. SaveDataClusters always writes format version 2, while
 * LoadDataClusters accepts versions 1 and 2. Every list is written as a count followed by its
 * items, so the field order in the save and load methods must stay identical.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Lannoto.WindowsAgent.Providers.NTFSParser
{
    [System.ComponentModel.DesignerCategory("")]
    public static class DBHelper
    {
        /// <summary>
        /// Save the index which was obtained in during a backup cycle to an output stream
        /// </summary>
        /// <param name="index">The populated index</param>
        /// <param name="outputStream">Output stream where the index is saved</param>
        /// <param name="volumeName">The name of the source volume e.g. \\?\Volume{1cb6d2f7-76b9-4ccb-81cf-1d9b694ccd48}\</param>
        /// <param name="allocationLimit">How much space is to be used in order to save the index during a backup cycle. 0 means no limit.</param>
        internal static unsafe void SaveDataClusters(NtfsParserHelper.Index* index, OutputStreamHelper outputStream, string volumeName, ulong allocationLimit)
        {
            // Indexes of an older version or of another type are written as unknown type.
            uint indexType = index->Type;
            // An unknown type means only the header, the log section, the volume name and the
            // allocation limit follow, so the loader rebuilds just a plain Index.
            if(index->Version != 2u || indexType != 1u)
                indexType = 0u;

            // Always writes version 2, the newest layout the loader reads, which carries the
            // volume name and the allocation limit.
            outputStream.WriteDWORD(2u);
            outputStream.WriteDWORD(indexType);

            // The loader reads exactly ErrorCount + WarningCount + InfoCount log items, so the log
            // list must hold that many entries.
            outputStream.WriteUINTPTR(index->ErrorCount);
            outputStream.WriteUINTPTR(index->WarningCount);
            outputStream.WriteUINTPTR(index->InfoCount);

            for (NtfsParserHelper.LogItem* log = index->LogItemStart; log != null; log = log->Next)
            {
                outputStream.WriteDWORD(log->Type);
                outputStream.WriteUINTPTR(log->MessageLength);
                // Messages are UTF-16, so a 5-character message takes 10 bytes.
                outputStream.WriteData((byte*)log->GetMessageAsWcharPointer(), log->MessageLength * 2ul);
            }

            // Write volume name
            outputStream.WriteUINTPTR((ulong)volumeName.Length);
            // Each character goes out as a 16-bit word, matching the loader, which reads length *
            // 2 bytes and rebuilds the string with PtrToStringUni.
            for(int i = 0; i < volumeName.Length; ++i)
                outputStream.WriteWORD(volumeName[i]);

            // Write allocation limit
            outputStream.WriteUINTPTR(allocationLimit);

            // We currently only support NTFS index type
            if(indexType == 1u)
            {
                // The cast relies on a type 1 index having been allocated as an NtfsIndex, which
                // is how LoadDataClusters allocates it.
                NtfsParserHelper.NtfsIndex* ntfsIndex = (NtfsParserHelper.NtfsIndex*)index;

                // These six fields must stay in the same order that LoadNtfsDataClusters reads
                // them. FilenameCount is stored, but the loader does not loop on it.
                outputStream.WriteQWORD(ntfsIndex->FileCount);
                outputStream.WriteQWORD(ntfsIndex->FilenameCount);

                outputStream.WriteDWORD(ntfsIndex->BytesPerCluster);
                outputStream.WriteDWORD(ntfsIndex->BytesPerFileRecord);
                outputStream.WriteDWORD(ntfsIndex->BytesPerSector);
                outputStream.WriteQWORD(ntfsIndex->MasterFileTableLogicalClusterNumber);

                // Files are written in FileIndexes array order, and the loader refills the array
                // in that same order.
                for(ulong i = 0; i < ntfsIndex->FileCount; ++i)
                {
                    NtfsParserHelper.NtfsFile* file = ntfsIndex->FileIndexes[i];
                    outputStream.WriteQWORD(file->FileReferenceNumber);
                    outputStream.WriteQWORD(file->DateModified);
                    outputStream.WriteDWORD(file->Attributes);
                    outputStream.WriteDWORD(file->SecurityID);

                    // Both counts come before the lists because the loader loops on them and has
                    // no end marker.
                    outputStream.WriteUINTPTR(file->GetFilenameCount());
                    outputStream.WriteUINTPTR(file->GetDataStreamCount());

                    for(NtfsParserHelper.NtfsFilename* filename = file->FilenameStart; filename != null; filename = filename->Next)
                    {
                        outputStream.WriteQWORD(filename->ParentFileReferenceNumber);
                        outputStream.WriteBYTE(filename->Flags);
                        outputStream.WriteBYTE(filename->NameLength);
                        // The loader sizes the name from bit 0 of Flags, using one byte per
                        // character when it is set and two bytes otherwise, so this branch must
                        // agree with that bit.
                        if(filename->IsAllAscii())
                            outputStream.WriteData((byte*)filename->GetNameAsPointer(), (ulong)filename->NameLength);
                        else
                            outputStream.WriteData((byte*)filename->GetNameAsPointer(), (ulong)filename->NameLength * 2ul);
                    }

                    for(NtfsParserHelper.NtfsDataStream* dataStream = file->DataStreamStart; dataStream != null; dataStream = dataStream->Next)
                    {
                        outputStream.WriteQWORD(dataStream->FileSize);
                        outputStream.WriteQWORD(dataStream->ValidSizeOrByteOffset);
                        // MappingPairsSize and NameLength come before the variable data so the
                        // loader can size a single allocation for the struct, the name and the
                        // mapping pairs.
                        outputStream.WriteDWORD(dataStream->MappingPairsSize);
                        outputStream.WriteBYTE(dataStream->Flags);
                        outputStream.WriteBYTE(dataStream->NameLength);
                        // The run count sits between the fixed fields and the name, and the loader
                        // reads it at the same point.
                        outputStream.WriteUINTPTR(dataStream->GetExtendedDataRunCount());
                        // Always UTF16, even if all ASCII.
                        outputStream.WriteData((byte*)dataStream->GetNameAsWcharPointer(), (ulong)dataStream->NameLength * 2ul);

                        // Mapping pairs are copied raw, exactly MappingPairsSize bytes.
                        outputStream.WriteData(dataStream->GetMappingPairs(), dataStream->MappingPairsSize);

                        for(NtfsParserHelper.NtfsExtendedDataRun* extendedDataRun = dataStream->ExtendedDataRunStart; extendedDataRun != null; extendedDataRun = extendedDataRun->Next)
                        {
                            // Each run is written as its VCN, its pair size and then the raw
                            // pairs.
                            outputStream.WriteQWORD(extendedDataRun->VirtualClusterNumber);
                            outputStream.WriteDWORD(extendedDataRun->MappingPairsSize);
                            outputStream.WriteData(extendedDataRun->GetMappingPairs(), extendedDataRun->MappingPairsSize);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Load the NTFS index from an input stream
        /// </summary>
        /// <param name="ntfsIndex">The index to be written to</param>
        /// <param name="log">If there is an error, add it here</param>
        /// <param name="inputStream">Input stream from which the index should be read</param>
        /// <param name="pool">The pool where the index will be stored</param>
        private static unsafe void LoadNtfsDataClusters(NtfsParserHelper.NtfsIndex* ntfsIndex, uint version, LogHelper log, InputStreamHelper inputStream, PoolHelper pool)
        {
            // Save wrote these two with WriteQWORD. ReadUINTPTR reads 8 bytes, so the widths
            // match.
            ntfsIndex->FileCount = inputStream.ReadUINTPTR();
            ntfsIndex->FilenameCount = inputStream.ReadUINTPTR();

            // We don't use them yet, ignore them.
            if(version >= 1u && version <= 1u)
            {
                // Version 1 streams carry one extra 8-byte field here, which is read and discarded
                // so the fields after it line up.
                inputStream.ReadUINTPTR();
            }
            ntfsIndex->BytesPerCluster = inputStream.ReadDWORD();
            ntfsIndex->BytesPerFileRecord = inputStream.ReadDWORD();
            ntfsIndex->BytesPerSector = inputStream.ReadDWORD();
            ntfsIndex->MasterFileTableLogicalClusterNumber = inputStream.ReadQWORD();

            // With zero files nothing else is read for this index, and FileIndexes is set to null
            // below.
            if(ntfsIndex->FileCount > 0)
            {
                // The pointer array is sized as pointer size times file count, for example 8 *
                // 1000 = 8000 bytes for 1000 files in a 64-bit process.
                ulong fileCountSize = SafeUIntPtrHelper.Mul((ulong)sizeof(NtfsParserHelper.NtfsFile*), ntfsIndex->FileCount);
                ntfsIndex->FileIndexes = (NtfsParserHelper.NtfsFile**)pool.Alloc(fileCountSize);
                for(ulong i = 0; i < ntfsIndex->FileCount; ++i)
                {
                    NtfsParserHelper.NtfsFile* file = (NtfsParserHelper.NtfsFile*)pool.Alloc((ulong)sizeof(NtfsParserHelper.NtfsFile));
                    file->FileReferenceNumber = inputStream.ReadQWORD();
                    file->DateModified = inputStream.ReadQWORD();
                    file->Attributes = inputStream.ReadDWORD();
                    file->SecurityID = inputStream.ReadDWORD();
                    // The heads start null so that the append logic below treats the first node
                    // read as the head.
                    file->FilenameStart = null;
                    file->DataStreamStart = null;

                    ulong filenameCount = inputStream.ReadUINTPTR();
                    ulong dataStreamCount = inputStream.ReadUINTPTR();

                    ntfsIndex->FileIndexes[i] = file;

                    NtfsParserHelper.NtfsFilename* filenameLast = null;
                    for(; filenameCount > 0; --filenameCount)
                    {
                        ulong parentFileReferenceNumber = inputStream.ReadQWORD();
                        byte flags = inputStream.ReadBYTE();
                        byte nameLength = inputStream.ReadBYTE();
                        uint filenameExtraSize;
                        // Bit 0 of the flags selects one byte per character. For example,
                        // nameLength 8 needs 8 bytes with the bit set and 16 bytes without it.
                        if((flags & 1) != 0)
                            filenameExtraSize = nameLength;
                        else
                            filenameExtraSize = nameLength * 2u;
                        // The name is stored inline right after the struct, so the allocation is
                        // the struct size plus filenameExtraSize.
                        NtfsParserHelper.NtfsFilename* filename = (NtfsParserHelper.NtfsFilename*)pool.Alloc(SafeUIntPtrHelper.Add((ulong)sizeof(NtfsParserHelper.NtfsFilename), filenameExtraSize));
                        filename->ParentFileReferenceNumber = parentFileReferenceNumber;
                        filename->Flags = flags;
                        filename->NameLength = nameLength;
                        inputStream.ReadData((byte*)filename->GetNameAsPointer(), filenameExtraSize);

                        // Appending at the tail keeps the stream order, so saving the loaded index
                        // again writes the lists in the same order. filenameLast is set whenever
                        // FilenameStart is non-null.
                        if(file->FilenameStart != null)
                            filenameLast->Next = filename;
                        else
                            file->FilenameStart = filename;

                        filename->Next = null;
                        filenameLast = filename;
                    }

                    NtfsParserHelper.NtfsDataStream* dataStreamLast = null;
                    for(; dataStreamCount > 0; --dataStreamCount)
                    {
                        ulong fileSize = inputStream.ReadQWORD();
                        ulong validSizeOrByteOffset = inputStream.ReadQWORD();
                        uint mappingPairsSize = inputStream.ReadDWORD();
                        byte flags = inputStream.ReadBYTE();
                        byte nameLength = inputStream.ReadBYTE();
                        ulong dataStreamSize = (ulong)sizeof(NtfsParserHelper.NtfsDataStream);
                        // The name and mapping pairs sit inline after the struct. For example,
                        // nameLength 4 and mappingPairsSize 10 give sizeof(NtfsDataStream) + 8 +
                        // 10.
                        dataStreamSize = SafeUIntPtrHelper.Add(dataStreamSize, SafeUIntPtrHelper.Mul(2ul, nameLength));
                        dataStreamSize = SafeUIntPtrHelper.Add(dataStreamSize, mappingPairsSize);
                        NtfsParserHelper.NtfsDataStream* dataStream = (NtfsParserHelper.NtfsDataStream*)pool.Alloc(dataStreamSize);
                        // The run count is read here, after the fixed fields, because that is
                        // where Save wrote it.
                        ulong extendedDataRunCount = inputStream.ReadUINTPTR();
                        dataStream->FileSize = fileSize;
                        dataStream->ValidSizeOrByteOffset = validSizeOrByteOffset;
                        dataStream->MappingPairsSize = mappingPairsSize;
                        dataStream->Flags = flags;
                        dataStream->NameLength = nameLength;
                        dataStream->ExtendedDataRunStart = null;

                        // Always UTF16, even if all ASCII.
                        inputStream.ReadData((byte*)dataStream->GetNameAsWcharPointer(), SafeUIntPtrHelper.Mul(nameLength, 2ul));
                        // The pairs are read right after the name, the same order Save uses.
                        inputStream.ReadData(dataStream->GetMappingPairs(), mappingPairsSize);

                        if(file->DataStreamStart != null)
                            dataStreamLast->Next = dataStream;
                        else
                            file->DataStreamStart = dataStream;

                        dataStream->Next = null;
                        dataStreamLast = dataStream;

                        // Runs are rebuilt with the same tail-append pattern, with one list per
                        // data stream.
                        NtfsParserHelper.NtfsExtendedDataRun* extendedDataRunLast = null;
                        for(; extendedDataRunCount > 0; --extendedDataRunCount)
                        {
                            ulong virtualClusterNumber = inputStream.ReadQWORD();
                            uint runMappingPairsSize = inputStream.ReadDWORD();
                            // Each run's pairs are stored inline after the struct, sized from the
                            // pair size read just above.
                            NtfsParserHelper.NtfsExtendedDataRun* extendedDataRun = (NtfsParserHelper.NtfsExtendedDataRun*)pool.Alloc(SafeUIntPtrHelper.Add((ulong)sizeof(NtfsParserHelper.NtfsExtendedDataRun), runMappingPairsSize));
                            extendedDataRun->VirtualClusterNumber = virtualClusterNumber;
                            extendedDataRun->MappingPairsSize = runMappingPairsSize;
                            inputStream.ReadData(extendedDataRun->GetMappingPairs(), runMappingPairsSize);

                            if(dataStream->ExtendedDataRunStart != null)
                                extendedDataRunLast->Next = extendedDataRun;
                            else
                                dataStream->ExtendedDataRunStart = extendedDataRun;

                            extendedDataRun->Next = null;
                            extendedDataRunLast = extendedDataRun;
                        }
                    }
                }
            }
            else
            {
                // A null FileIndexes marks an empty file table, so nothing may index into it when
                // FileCount is 0.
                ntfsIndex->FileIndexes = null;
            }
        }

        /// <summary>
        /// Load the index from an input stream
        /// </summary>
        /// <param name="log">If there is an error, add it here</param>
        /// <param name="inputStream">Input stream from which the index should be read</param>
        /// <param name="pool">The pool where the index will be stored</param>
        internal static unsafe NtfsParserHelper.Index* LoadDataClusters(LogHelper log, InputStreamHelper inputStream, PoolHelper pool, out string volumeName, out ulong allocationLimit)
        {
            // The out values keep these defaults for version 1 streams, which have neither field,
            // and for unsupported versions.
            volumeName = "";
            allocationLimit = 0;

            NtfsParserHelper.Index* index = null;
            uint version = inputStream.ReadDWORD();
            // Only versions 1 and 2 are understood. Anything else returns null after logging an
            // error.
            if((version >= 1u) && (version <= 2u))
            {
                uint indexType = inputStream.ReadDWORD();
                switch(indexType)
                {
                    case 0u:
                        // Type 0 needs only the common header and log list.
                        index = (NtfsParserHelper.Index*)pool.Alloc((ulong)sizeof(NtfsParserHelper.Index));
                        break;
                    case 1u:
                        // Type 1 gets the larger NtfsIndex allocation so that LoadNtfsDataClusters
                        // can fill the NTFS fields through the same pointer.
                        index = (NtfsParserHelper.Index*)pool.Alloc((ulong)sizeof(NtfsParserHelper.NtfsIndex));
                        break;
                    default:
                        // An unknown type is logged and then treated as type 0. Only the header
                        // and logs are rebuilt, and no NTFS section is parsed.
                        log?.AddError("Unsupported index type: " + indexType);
                        indexType = 0u;
                        index = (NtfsParserHelper.Index*)pool.Alloc((ulong)sizeof(NtfsParserHelper.Index));
                        break;
                }

                // The in-memory index is marked version 2 whatever the stream version was, because
                // SaveDataClusters writes anything other than version 2 as an unknown type.
                index->Version = 2u;
                index->Type = indexType;

                index->ErrorCount = inputStream.ReadUINTPTR();
                index->WarningCount = inputStream.ReadUINTPTR();
                index->InfoCount = inputStream.ReadUINTPTR();
                index->LogItemStart = null;

                // All three counts are summed into one loop because Save writes the log items of
                // every kind as a single list.
                ulong logItemCount = index->ErrorCount + index->WarningCount + index->InfoCount;
                NtfsParserHelper.LogItem* logItemLast = null;

                for(; logItemCount > 0; --logItemCount)
                {
                    uint logItemType = inputStream.ReadDWORD();
                    ulong logItemMessageLength = inputStream.ReadUINTPTR();
                    ulong logItemMessageSize = (ulong)sizeof(NtfsParserHelper.LogItem);
                    // Each log item holds its UTF-16 message inline. For example, a 5-character
                    // message needs sizeof(LogItem) + 10 bytes.
                    logItemMessageSize = SafeUIntPtrHelper.Add(logItemMessageSize, SafeUIntPtrHelper.Mul(logItemMessageLength, 2ul));
                    NtfsParserHelper.LogItem* logItem = (NtfsParserHelper.LogItem*)pool.Alloc(logItemMessageSize);
                    logItem->Type = logItemType;
                    logItem->MessageLength = logItemMessageLength;

                    inputStream.ReadData((byte*)logItem->GetMessageAsWcharPointer(), logItem->MessageLength * 2ul);

                    // Tail append keeps the logs in stream order.
                    if(index->LogItemStart != null)
                        logItemLast->Next = logItem;
                    else
                        index->LogItemStart = logItem;

                    logItem->Next = null;
                    logItemLast = logItem;
                }

                // Only version 2 streams carry the volume name and the allocation limit.
                if(version >= 2u)
                {
                    {
                        ulong volumeNameLength = inputStream.ReadUINTPTR();
                        // The raw UTF-16 buffer comes from the pool. For example, a 20-character
                        // name reads 40 bytes.
                        ushort* volumeNameBufferPointer = (ushort*)pool.Alloc(SafeUIntPtrHelper.Mul(volumeNameLength, 2ul));
                        inputStream.ReadData((byte*)volumeNameBufferPointer, volumeNameLength * 2ul);

                        // The length is clamped to int.MaxValue because PtrToStringUni takes an
                        // int length.
                        volumeName = Marshal.PtrToStringUni((IntPtr)volumeNameBufferPointer,
                            (volumeNameLength > int.MaxValue ? int.MaxValue : (int)volumeNameLength));
                    }

                    allocationLimit = inputStream.ReadUINTPTR();
                }

                // We currently only support NTFS index type
                if(indexType == 1u)
                {
                    // The NTFS section follows only for type 1. An unknown type read from the
                    // stream was already reset to 0 above.
                    LoadNtfsDataClusters((NtfsParserHelper.NtfsIndex*)index, version, log, inputStream, pool);
                }

                // A supported version runs the stream error check here before returning.
                if(inputStream.IsError())
                {
                    // After a failed read or end of file, InputStreamHelper hands back zeros.
                    // Counts read past that point become 0 and the loops stop early, so a stream
                    // error shows up only through this check.
                    log?.AddError("Failed to read input stream, last win32 error: " + inputStream.GetLastWin32Error());
                }

                // The index is returned even when a read error was logged, so the caller has to
                // check the log to know whether it is complete.
                return index;
            }
            else
            {
                // The index stays null, and the caller gets null back for an unsupported version.
                log?.AddError("Unsupported index version: " + version);
            }

            // This check still runs for an unsupported version, so an error while reading the
            // version word is logged as well.
            if(inputStream.IsError())
            {
                log?.AddError("Failed to read input stream, last win32 error: " + inputStream.GetLastWin32Error());
            }

            return index;
        }
    }
}
