/*
 * Simulates a backup to exercise the job flow: it keeps BackupController's validation and
 * finalisation but replaces MainOperations with timed fake progress and a fixed successful
 * BackupResultEntry.
 */
using System;
using System.Diagnostics;
using System.Threading;

using Lannoto.Common.Tracing.Sources;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Interfaces;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Contracts.Data.Hardware;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using Common = Lannoto.EndPointBackup.Common;
using Crypto = Lannoto.EndPointBackup.Providers.Security;

namespace Lannoto.EndPointBackup.Controllers
{
    public class DummyBackupController : BackupController
    {
        /// <summary>
        /// A separate field from the base class's private one, though the constructor passes the
        /// same object to both.
        /// </summary>
        private readonly FullEndpointSettings fullEndpointSettings;
        /// <summary>
        /// Shared by all instances and used only to pick delay lengths.
        /// </summary>
        private static readonly Random random = new Random();

        public DummyBackupController(Guid jobId, IResultStore resultStore, bool scheduledBackup, ITraceSource logger, EventHandler<JobProgress> updateProgressEvent, CancellationToken cancellationToken, FullEndpointSettings fullEndpointSettings)
            : base(jobId, resultStore, scheduledBackup, logger, updateProgressEvent, cancellationToken, fullEndpointSettings)
        {
            this.fullEndpointSettings = fullEndpointSettings;
        }

        private void AddDelay(int maxMilliseconds)
        {
            // Random.Next's upper bound is exclusive, so AddDelay(2000) sleeps between 0 and 1999
            // ms.
            Thread.Sleep(random.Next(0, maxMilliseconds));
        }

        protected override void MainOperations()
        {
            Stopwatch watch = new Stopwatch();
            watch.Start();			   

            string encKeyCheckValue = "";
            if(!string.IsNullOrEmpty(this.fullEndpointSettings.EndpointSettings.EncryptionKey))
            {
                // ECHash gets the key check value only when a key is configured; otherwise it
                // stays empty.
                encKeyCheckValue = new Crypto.CryptographyProvider().CreateEncryptionKey(this.fullEndpointSettings.EndpointSettings.EncryptionKey, Crypto.Constants.AgentPepper).GenerateKeyCheckValue().ToString();
            }

            var progress = new ProgressEventArgs(JobCodes.BACKUP_PROCESS_START, "Dummy", 0, 0);
            ProgressUpdate(this, progress);
            AddDelay(2000);

            progress = new ProgressEventArgs(JobCodes.JOB_IS_RUNNING, "Dummy", 0, 0);
            ProgressUpdate(this, progress);
            AddDelay(2000);

            // Counts 1 through 100 in the third argument with up to a second between steps, so
            // with the other waits a run takes at most about 106 seconds.
            for (int i = 0; i < 100; i++)
            {
                progress = new ProgressEventArgs(JobCodes.CALCULATING_DATA_TO_BE_BACKED_UP, "Dummy", i+1, 0);
                ProgressUpdate(this, progress);
                AddDelay(1000);
            }
            AddDelay(2000);

            progress = new ProgressEventArgs(JobCodes.BACKING_UP, "Dummy", 0, 0);
            ProgressUpdate(this, progress);
            								
            watch.Stop();

            // Replaces the base-created entry with a success; because it is exactly a
            // BackupResultEntry, FinaliseOperations stores it and runs FlagOldVersions.
            resultEntry = new BackupResultEntry
            {
                ChangedBytes = 1000,
                CompressedSize = 500,
                Duration = (int)watch.Elapsed.TotalSeconds,
                ECHash = encKeyCheckValue,
                MachineName = Lannoto.EndPointBackup.Common.Utilities.GetMachineName(),
                JobId = Guid.NewGuid(),
                OriginalSize = 1000,
                OperationTimeStamp = DateTime.Now,
                VersionTimestamp = DateTime.Now,
                Result = ResultType.suc_Successful,

            };
        }
    }
}
