/*
 * Runs one blocking express copy, either a backup from a source file into a backup file or a
 * restore from a backup file into a destination file, through a DtProvider. Copy builds a full,
 * first-backup descriptor with express mode on, starts the "ExpressPipe" process and polls its
 * result every 200 ms until it leaves InProgress. Progress events from the DtProvider are
 * re-raised to this provider's own subscribers during the run. Abort, called from another thread,
 * only sets a flag. The polling loop reads that flag and turns it into a ControlAbort on the
 * running process.
 */
namespace Lannoto.Providers.V6DT
{
    using Contracts.Data.Controllers;
    using Contracts.Data.DataTransfer;
    using static Contracts.Data.DataTransfer.Treatment;
    using Contracts.Interfaces.DataTransfer;
    using Contracts.Interfaces.Logging;
    using System;
    using System.Threading;

    public class ExpressTransferProvider : IExpressTransferProvider
    {
        public event EventHandler<DataTransferProgressEventArgs> DataTransferProgressEvent;

        /// <summary>
        /// Volatile so that a write from the thread calling Abort is seen by the thread polling
        /// inside Copy.
        /// </summary>
        private volatile bool aborted;

        protected DataTransferProgress ProgressObject;

        public void Copy(string sourceFile, string destinationFile, bool restore = false, TreatmentType treatment = TreatmentType.CompFull, string password = "", ILogProvider logger = null)
        {
            // Cleared at the start of every copy, so an Abort made before Copy begins has no
            // effect on the next run.
            this.aborted = false;
            var dtDescriptor = new DataTransferDescriptor()
            {
                Files = new DataTransferProperties.Files()
                {
                    OriginalSourceFile = "",
                    SourceFile = restore ? "" : sourceFile,
                    PrimaryBackupFile = restore ? sourceFile : destinationFile,
                    RestoreFile = restore ? destinationFile : "",
                    SourceStream = null,
                    RestoreStream = null
                },
                Options = new DataTransferProperties.Options()
                {
                    Restore = restore,
                    Verification = false,
                    FullBackup = true,
                    FirstBackup = true,
                    Offsite = false,
                    ReverseDelta = false,
                    SandboxVerification = false,
                    Express = true,
                    IncrementalCbt = false,
                    QcdaSupported = false
                },
                Timestamps = new DataTransferProperties.Timestamps()
                {
                    UseTimestamps = false,
                    OperationTimestamp = null,
                    VersionTimestamp = null,
                    PreviousTimestampBackupPrimary = null,
                    PreviousTimestampFilePrimary = null
                },
                Treatments = new DataTransferProperties.Treatments()
                {
                    PrimaryTreatment = treatment,
                    OffsiteTreatment = TreatmentType.None,
                    RestoreTreatment = restore ? treatment : TreatmentType.None,
                    Password = password
                },
                WcfOptions = new DataTransferProperties.WcfOptions(),
                TemporaryFolder = "",
                VerificationDatabase = "",
                LogProvider = logger == null ? new BlankLogProvider() : logger,
                Details = new DataTransferProperties.Details()
                {
                    Throttle = 0,
                    Splitcount = 1,
                    OverrideFreeSpace = false,
                    SourceIsCsv = false
                }
            };
            // A new DtProvider is created for each call, so no process state carries over between
            // copies.
            var dtProvider = new DtProvider(dtDescriptor, null);
            dtProvider.DataTransferProgressEvent += this.dtProvider_DataTransferProgressEvent;
            dtProvider.ProcessFile("ExpressPipe");

            // Blocks the caller until the process finishes; each pass costs at least 200 ms.
            while (dtProvider.GetResult() == BaseResult.InProgress)
            {
                if (this.aborted)
                {
                    // ControlAbort is sent again on every poll for as long as the process is still
                    // in progress after an abort request.
                    dtProvider.ControlAbort();
                }
                Thread.Sleep(200);
            }

            // Detached before the result check so the handler does not stay attached when the
            // method throws.
            dtProvider.DataTransferProgressEvent -= this.dtProvider_DataTransferProgressEvent;

            if (dtProvider.GetResult() != BaseResult.Success)
            {
                // Any result other than Success, including an aborted run, surfaces as the
                // DtProvider's stored exception.
                throw dtProvider.GetException();
            }
        }

        private void dtProvider_DataTransferProgressEvent(object sender, DataTransferProgressEventArgs e)
        {
            // Re-raises the event with this provider as the sender; the event args are passed on
            // unchanged.
            this.DataTransferProgressEvent?.Invoke(this, e);
        }

        public void Abort()
        {
            // Takes effect only on the next poll inside a running Copy, so the run may continue
            // for up to about 200 ms.
            this.aborted = true;
        }
    }
}
