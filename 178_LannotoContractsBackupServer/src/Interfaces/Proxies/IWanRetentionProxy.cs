/*
 * Declares server-side housekeeping calls for one VM on one host: retention up to a cutoff date,
 * folder deletion and folder size.
 */
using Lannoto.Contracts.BackupServer.Data.Protocol;
using Lannoto.Contracts.Data.Config;
using System;

namespace Lannoto.Contracts.BackupServer.Interfaces.Proxies
{
    public interface IWanRetentionProxy
    {
        /// <summary>
        /// cutoffDate is a DateTime, the boundary date passed to the retention run.
        /// </summary>
        RemoteReturn PerformRetention(ConnectionDetail connectionDetails, string hostId, SessionVm sessionVm, DateTime cutoffDate);

        RemoteReturn DeleteFolder(ConnectionDetail connectionDetails, string hostId, SessionVm sessionVm);

        RemoteReturn GetFolderSize(ConnectionDetail connectionDetails, string hostId, SessionVm sessionVm, out long folderSize);
    }
}
