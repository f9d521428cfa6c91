/*
 * Serves a configuration backup file in chunks. Starting a session for a file name yields a Guid,
 * and chunks are then read by offset and length under that Guid until the session is ended.
 */
using Lannoto.Contracts.Data.ConfigBackup;
using System;

namespace Lannoto.Contracts.Interfaces.ConfigBackup
{
    public interface IConfigBackupFileTransmitter
    {
        Guid StartDownloadSession(string fileName);

        GetFileChunkReturn GetData(Guid id, long offset, long length);

        void EndDownloadSession(Guid id);

        void CloseAndCleanup();
    }
}
