/*
 * Exposes server services for compatibility handling: a server logger, the remote data transfer
 * server, repository path building, lookup and preparation, user lookup, linking a VM to a default
 * repository, and querying VM restore details. Lookups take string IDs. PrepareRepositoryForUsage
 * reports success as a bool, while LinkVmToDefaultRepository answers with a RemoteReturn.
 */
using Lannoto.Contracts.BackupServer.Data.Config;
using Lannoto.Contracts.BackupServer.Data.Protocol;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Interfaces.Logging;
using System.Collections.Generic;
using Lannoto.Contracts.Interfaces.RemoteDataTransfer;
using Lannoto.Contracts.Data.Config;

namespace Lannoto.Contracts.BackupServer.Interfaces.BackwardCompatibility
{
    public interface IBackwardCompatibilityHandler
    {
        ILogProvider ServerLogger { get; }
        IRemoteDataTransferServer RemoteDataTransferServer { get; }
        string BuildRepositoryPath(BackupIdentifier backupIdentifier);
        Repository GetRepositoryById(string repositoryId);
        bool PrepareRepositoryForUsage(Repository repository);
        RemoteReturn LinkVmToDefaultRepository(string userAccountId, SessionVm vm, string host);
        UserAccount GetUserById(string userId);
        IEnumerable<VirtualMachineRestoreDetails> QueryVmBackupsManager(string userId, string repositoryId);
    }
}
