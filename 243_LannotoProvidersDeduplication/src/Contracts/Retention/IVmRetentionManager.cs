namespace Lannoto.Providers.Deduplication.Contracts.Retention {
    using System;

    using Lannoto.Contracts.Interfaces.BackupData;
    using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
    using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
    using Lannoto.Contracts.Interfaces.DataTransfer.Dedup.KillList;

    /// <summary>
    /// Applies retention to one VM's backups in batches of batchSize, with up to
    /// maxDegreeOfParallelism workers.
    /// </summary>
    public interface IVmRetentionManager {

        /// <summary>
        /// Retains and and approves backups for vm cycles in a batch.
        /// </summary>
        ///
        /// <param name="workingFolderManager">            Manager for working folder. </param>
        /// <param name="killListService">                 The kill list service. </param>
        /// <param name="repositoryBackupContext">         Context for the repository backup. </param>
        /// <param name="retentionSettings">               Settings for the retention. </param>
        /// <param name="retentionPolicy">                 The retention policy. </param>
        /// <param name="backupHistoryManager">            Manager for backup history. </param>
        /// <param name="filelockTimeSpan">                The filelock time span. </param>
        /// <param name="batchSize">                       Size of the batch. </param>
        /// <param name="lastSuccessfulMilestoneVersion">  The last successful milestone version. </param>
        /// <param name="lastSuccessfulBackupVersion">     The last successful backup version. </param>
        /// <param name="maxDegreeOfParallelism">          The maximum degree of parallelism. </param>
        /// <param name="clearLastSuccessfulBackupInfo">    (Optional) True to clear the last successful backup information. </param>
        void RetainAndApproveVm(
            IWorkingFolderManager workingFolderManager,
            IKillListService killListService, 
            IRepositoryBackupContext repositoryBackupContext,
            PolicySettings retentionSettings,
            IRetentionPolicy retentionPolicy,
            IBackupHistoryManager backupHistoryManager,
            TimeSpan filelockTimeSpan, 
            long batchSize,
            int maxDegreeOfParallelism,
            DateTime? lastSuccessfulMilestoneVersion = null, 
            DateTime? lastSuccessfulBackupVersion = null,
            bool clearLastSuccessfulBackupInfo = false);

        /// <summary>
        /// Clears the tracking information for the given vm inside a repository realm
        /// </summary>
        /// <param name="clusterId">vm cluster id</param>
        /// <param name="vmId">vm rd guid</param>
        void ApproveVm(
            IWorkingFolderManager workingFolderManager, 
            IKillListService killListManager,
            string clusterId,
            string vmId,
            long batchSize,
            int maxDegreeOfParallelism);
    }
}
