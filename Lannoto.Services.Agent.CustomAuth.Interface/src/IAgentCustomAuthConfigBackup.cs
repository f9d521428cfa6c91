using System;
using System.ServiceModel;
using Lannoto.Contracts.Data.ConfigBackup;
using Lannoto.Contracts.Data.Services;

namespace Lannoto.Services.Agent.CustomAuth.Interface
{
    /// <summary>
    /// Download sessions of the agent's configuration backup files.
    /// </summary>
    [ServiceContract]
    public interface IAgentCustomAuthConfigBackup
    {
        // A download session of one configuration backup file (189's ConfigBackupFileDownload);
        // the agent (221) serves the file in chunks.
        [OperationContract]
        ServiceReturn<Guid> ConfigBackupStartDownloadSession(string fileName);

        [OperationContract]
        ServiceReturn<GetFileChunkReturn> ConfigBackupGetData(Guid id, long offset, long length);

        [OperationContract]
        ServiceReturn ConfigBackupEndDownloadSession(Guid id);

        /// <summary>
        /// Closes every open download session; the service host calls it on the service itself
        /// when it unloads, so it is no operation of the contract.
        /// </summary>
        void ConfigBackupCloseAndCleanup();
    }
}
