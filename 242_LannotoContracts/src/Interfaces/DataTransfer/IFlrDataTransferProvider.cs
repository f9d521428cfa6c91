/*
 * Declares a session over a restore database for one version timestamp. The session is opened with
 * a password, a timestamp provider and a temporary folder provider. It then gives the full file
 * length and blocks by original offset, can be checked for liveness, and is closed when done. The
 * log provider is optional.
 */
using System;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;

namespace Lannoto.Contracts.Interfaces.DataTransfer
{
    public interface IFlrDataTransferProvider
    {
        void OpenSession(DateTime versionTimestamp, string pathToDtRestoreDb, string password,
            IPathTimestampProvider timestampProvider, IDisposableTemporaryFolderProvider temporaryFolderProvider,
            ILogProvider logProvider = null);

        long GetFullFileLength();
        byte[] GetBlock(long origOffset);
        void CloseSession();
        bool IsAlive();
    }
}
