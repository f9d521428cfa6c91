/*
 * Contract for a store of backup results keyed by DateTime versions. It covers setting up the
 * store, listing versions and results, fetching one result or the newest version overall or per
 * disk, writing an entry, reading a metadata property and deleting versions.
 */
using System;
using System.Collections.Generic;
using Lannoto.Common.Backup;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;

namespace Lannoto.WindowsAgent.Providers.Common.Contracts.Interfaces
{
    public interface IBackupResultsOperations
    {
        void Create();

        List<DateTime> GetAllVersions();
        List<ResultEntry> GetAllResults();
        List<BackupResultEntry> GetAllBackupResults();
        IList<PhysicalMachineFileEntry> GetAllSuccessfulBackups();

        BackupResultEntry GetResult(DateTime timeStamp);

        DateTime? GetLatestVersion();
        DateTime GetLatestVersion(string diskIdentifier, string diskMetadata);
        void WriteResult(PhysicalMachineFileEntry resultEntry);

        string GetDbMetadata(string property);        
        void DeleteVersions(List<DateTime> versionsToDelete);
    }
}
