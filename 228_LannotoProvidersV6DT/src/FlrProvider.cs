/*
 * Serves file-level restore by opening a restore session on a backup, handing out blocks of the
 * original file by offset, and then closing the session. OpenSession finds the restore database
 * for the requested version timestamp. It tries the cached express database first and falls back
 * to the full restore database when the express copy is missing or lacks that timestamp. From that
 * database it reads the treatment type and the original file size. It then starts a
 * "FileLevelRestore" DtProvider and waits until its pipe is running. GetBlock and IsAlive use the
 * DtProvider created by OpenSession, so OpenSession must come first. CloseSession waits for the
 * process to leave InProgress, escalating to ControlAbort if needed.
 */
namespace Lannoto.Providers.V6DT
{
    using Contracts.Data;
    using Contracts.Data.Controllers;
    using Contracts.Data.DataTransfer;
    using static Contracts.Data.DataTransfer.Treatment;
    using Contracts.Interfaces.DataTransfer;
    using Contracts.Interfaces.Logging;
    using Contracts.Interfaces.PathBuilders;
    using Databases;
    using Base.IO;    
    using System;
    using System.Reflection;
    using System.Threading;
    using Resources.Strings;

    public class FlrProvider : IFlrDataTransferProvider
    {
        private ILogProvider logProvider;

        /// <summary>
        /// Original size of the file for the requested version, read from the restore database in
        /// OpenSession; GetFullFileLength returns it.
        /// </summary>
        private long fullFileLength;

        private DtProvider dtProvider;

        /// <summary>
        /// Set only once OpenSession has seen the pipe running. CloseSession does nothing while it
        /// is false.
        /// </summary>
        private bool closeRequired;

        public FlrProvider()
        {
            this.closeRequired = false;
        }

        /// <summary>
        /// Traces through the session's log provider. It is silent until OpenSession has assigned
        /// one, because the field is null before then.
        /// </summary>
        protected void Log(string methodName, string message, Exception e = null)
        {
            if (this.logProvider != null)
            {
                string label = this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), methodName);
                if (e == null)
                {
                    this.logProvider.Trace(label, message);
                }
                else
                {
                    this.logProvider.Trace(label, message, e);
                }
            }
        }

        public void OpenSession(DateTime versionTimestamp, string pathToDtRestoreDb, string password, IPathTimestampProvider timestampProvider, IDisposableTemporaryFolderProvider temporaryFolderProvider, ILogProvider passLogProvider = null)
        {
            try
            {
                string currentMethodName = MethodBase.GetCurrentMethod().Name;
                this.logProvider = passLogProvider != null ? passLogProvider : new BlankLogProvider();
                this.Log(currentMethodName, "------------ Opening FLR session to " + pathToDtRestoreDb);

                // Strips everything from the last occurrence of the restore-database suffix onward
                // to get the VHD path. If the suffix is absent, LastIndexOf gives -1 and Substring
                // throws, which ends up wrapped as ALTERR_DTPROVIDER_833.
                string vhdFilename = pathToDtRestoreDb.Substring(0, pathToDtRestoreDb.LastIndexOf(BackupFileTypes.Delta_RestoreDB(""), StringComparison.Ordinal));
                // The express database sits in the cached restore folder beside the VHD, with a
                // name derived from the VHD's file name.
                string expressFilename = Paths.CombineMultiple(Paths.GetDirectoryName(vhdFilename), FileAndFolderNames.CachedDtRestoreFolder, BackupFileTypes.Delta_RestoreDBExpress(Paths.GetFileName(vhdFilename)));
                TreatmentType origFileTreatment = default(TreatmentType);
                // Taken from two directory levels above the restore database path.
                string verificationDb =
                    Paths.Combine(Paths.GetDirectoryName(Paths.GetDirectoryName(pathToDtRestoreDb)),
                        FileAndFolderNames.VerificationDatabase);

                this.Log(currentMethodName, "Calculated VHD filename as: " + vhdFilename);
                this.Log(currentMethodName, "Calculated Verification DB as: " + verificationDb);

                // Both the express and the full database are fetched into this same temporary
                // path, so the full fetch in the fallback targets the file the express attempt
                // used.
                string tempRestoreDb = Paths.Combine(temporaryFolderProvider.FolderPath, Paths.GetFileName(pathToDtRestoreDb));
                this.Log(currentMethodName, "Calculated Temp Restore DB as: " + tempRestoreDb);
                this.Log(currentMethodName, "Express File = " + expressFilename);

                bool doFullAfterExpress = false;
                if (FileOp.Exists(expressFilename))
                {
                    this.Log(currentMethodName, "Express file exists!");
                    Transfer.GetDatabase(expressFilename, tempRestoreDb, verificationDb, temporaryFolderProvider.FolderPath, false, this.logProvider);
                    using (Restore restore = new Restore(tempRestoreDb, timestampProvider, this.logProvider))
                    {
                        restore.Open(true);
                        try
                        {
                            // GetRestoreFile acts only as a probe here: if it throws, the express
                            // database does not hold this version, and the catch below sends the
                            // method to the full database.
                            restore.GetRestoreFile(timestampProvider.GetDateTimeExtension(versionTimestamp).Substring(1));
                            this.Log(currentMethodName, "Express restore file contains requested timestamp!");
                            // The timestamp key is the date-time extension with its first
                            // character dropped, as in the other lookups.
                            string timestamp2 = timestampProvider.GetDateTimeExtension(versionTimestamp).Substring(1);
                            origFileTreatment = restore.GetTreatmentType(timestamp2);
                            this.fullFileLength = restore.GetOriginalFileSize(timestamp2);
                        }
                        catch (Exception e2)
                        {
                            this.Log(currentMethodName, "Cannot find timestamp in express restore file... falling back to full DtRrestore file.", e2);
                            doFullAfterExpress = true;
                        }
                    }
                }
                else
                {
                    doFullAfterExpress = true;
                }

                // Reached when no express file exists or the express lookup failed.
                if (doFullAfterExpress)
                {
                    this.Log(currentMethodName, "Getting FULL Restore Database...");
                    Transfer.GetDatabase(pathToDtRestoreDb, tempRestoreDb, verificationDb, temporaryFolderProvider.FolderPath, false, this.logProvider);
                    this.Log(currentMethodName, "Got Restore Database. Opening...");
                    using (Restore restore2 = new Restore(tempRestoreDb, timestampProvider))
                    {
                        restore2.Open(true);
                        string timestamp3 = timestampProvider.GetDateTimeExtension(versionTimestamp).Substring(1);
                        origFileTreatment = restore2.GetTreatmentType(timestamp3);
                        this.fullFileLength = restore2.GetOriginalFileSize(timestamp3);
                    }
                }

                this.Log(currentMethodName, "Starting DT Process for FLR...");
                // The treatment type and temporary folder found above feed the FLR descriptor, so
                // the DtProvider decodes the data with the version's original treatment.
                DataTransferDescriptor flrDescriptor = DataTransferDescriptor.GetFlrDescriptor(vhdFilename, versionTimestamp, origFileTreatment, temporaryFolderProvider.FolderPath, password, verificationDb, timestampProvider, this.logProvider);
                this.dtProvider = new DtProvider(flrDescriptor);
                this.dtProvider.ProcessFile("FileLevelRestore");

                this.Log(currentMethodName, "Waiting for pipe to run...");

                // Each pass sleeps 1 s, so the wait lasts roughly 1000 seconds before
                // ALTERR_DTPROVIDER_832. A Failed result ends the wait early with the provider's
                // own exception.
                int timeout = 1000;
                while (!this.dtProvider.ProcessDescriptor.Control.PipeRunning)
                {
                    Thread.Sleep(1000);

                    if (this.dtProvider.GetResult() == BaseResult.Failed)
                    {
                        throw this.dtProvider.GetException();
                    }

                    if (timeout-- < 1)
                    {
                        throw new Exception("ALTERR_DTPROVIDER_832");
                    }
                }

                this.Log(currentMethodName, "Pipe running...");

                // Set last, so a session that failed anywhere above is never treated as needing a
                // close.
                this.closeRequired = true;
            }
            catch (Exception e)
            {
                // Every failure in the session setup, including the timeout and DtProvider
                // exceptions, reaches the caller wrapped in this one exception.
                throw new Exception("ALTERR_DTPROVIDER_833", e);
            }
        }

        public long GetFullFileLength()
        {
            return this.fullFileLength;
        }

        /// <summary>
        /// Only valid while the process runs; once it has finished, Success and Failed each produce an
        /// exception.
        /// </summary>
        public byte[] GetBlock(long origOffset)
        {
            // Requires OpenSession to have created the DtProvider.
            if (this.dtProvider.GetResult() == BaseResult.InProgress)
            {
                byte[] block = this.dtProvider.GetBlockForFlr(origOffset);
                // A null block or a Failed result both mean the process is stopping. In that case
                // the code waits for a Failed state so that it can throw the process's real
                // exception.
                if (block == null || this.dtProvider.GetResult() == BaseResult.Failed)
                {
                    // 50 passes of 100 ms give about 5 seconds for the process to report Failed
                    // before the generic ALTERR_DTPROVIDER_834 is thrown instead.
                    int abortTimeout = 50;
                    while (this.dtProvider.GetResult() != BaseResult.Failed)
                    {
                        Thread.Sleep(100);

                        if (abortTimeout-- < 1)
                        {
                            break;
                        }
                    }

                    if (this.dtProvider.GetResult() != BaseResult.Failed)
                    {
                        throw new Exception("ALTERR_DTPROVIDER_834");
                    }

                    throw this.dtProvider.GetException();
                }

                return block;
            }

            // A finished process has no more blocks, so a late request after Success is an error.
            // Any other final result rethrows the stored exception.
            if (this.dtProvider.GetResult() == BaseResult.Success)
            {
                throw new Exception("ALTERR_DTPROVIDER_835");
            }

            throw this.dtProvider.GetException();
        }

        public void CloseSession()
        {
            if (!this.closeRequired)
            {
                return;
            }

            // First phase: up to about 600 passes of 100 ms, roughly 60 seconds, of requesting
            // offset -1 until the process leaves InProgress.
            int timeout = 600;
            while (this.dtProvider.GetResult() == BaseResult.InProgress)
            {
                // The returned block is discarded; the call is made only while waiting for the
                // process to finish.
                this.dtProvider.GetBlockForFlr(-1L);
                Thread.Sleep(100);
                if (timeout-- < 1)
                {
                    break;
                }
            }

            // Could not close without managed to abort... more drastic action required.
            if (timeout < 1)
            {
                // Second phase: another 600 passes that also send ControlAbort each time. If it is
                // still in progress afterward, the method throws ALTERR_DTPROVIDER_836. If the
                // process finished just as the first phase ran out, this loop does not run.
                timeout = 600;

                while (this.dtProvider.GetResult() == BaseResult.InProgress)
                {
                    this.dtProvider.ControlAbort();
                    this.dtProvider.GetBlockForFlr(-1L);
                    Thread.Sleep(100);
                    if (timeout-- < 1)
                    {
                        throw new Exception("ALTERR_DTPROVIDER_836");
                    }
                }
            }
        }

        public bool IsAlive()
        {
            // Also requires OpenSession to have created the DtProvider.
            return this.dtProvider.GetResult() == BaseResult.InProgress;
        }
    }
}
