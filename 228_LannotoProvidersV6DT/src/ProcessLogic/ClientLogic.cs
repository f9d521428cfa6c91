/*
 * These nested classes drive the client side of a file backup or restore against a remote backup
 * server, mostly through WAN proxy calls that return a RemoteReturn checked against Success. Each
 * backup class opens the file with StartFileBackup, prepares local databases and runs the pipe,
 * then reports completion through HandleEndFileBackup in a finally block, polls the server with
 * WaitForServerToComplete, and sends FinalizeFileBackup in an outer finally block. The shared
 * ClientException field is how a subclass's catch block passes its error to HandleEndFileBackup,
 * so the server receives the client's error. ClientGetSpaceRequired sizes the data to send by
 * comparing signature databases, and ClientSimpleRestore brackets a restore pipe with
 * StartFileRestore and EndFileRestore.
 */
namespace Lannoto.Providers.V6DT.ProcessLogic
{
    #region Namespaces

    using System;
    using System.Reflection;
    using Lannoto.Base.Errors;
    using Lannoto.Base.IO;
    using Lannoto.Base.Utilities.String;
    using Lannoto.Contracts.BackupServer.Data.Protocol;
    using Lannoto.Contracts.Data.DataTransfer;
    using Lannoto.Contracts.Data.Messages;
    using Lannoto.Contracts.Interfaces.Logging;
    using Lannoto.Providers.V6DT.Databases;
    using Lannoto.Providers.V6DT.Paging;
    using System.Collections.Generic;

    #endregion /Namespaces

    /// @cond SuppressSchedulerCs
    internal class ClientLogic
    {
        #region Classes

        /// <summary>
        /// Base for the three backup processes. It holds the client exception that a subclass's
        /// RunProcess records and HandleEndFileBackup reads, plus the two steps that end a file
        /// upload and wait for the server to finish with it.
        /// </summary>
        public abstract class ClientBackupBaseClass : BaseProcessLogic
        {
            #region Variable Declaration

            /// <summary>
            /// Null while the client side of the upload is succeeding. Subclasses assign it in
            /// their catch block, which runs before their finally block calls HandleEndFileBackup,
            /// so the exception is already set when the end call is built.
            /// </summary>
            protected Exception ClientException;

            #endregion /Variable Declaration

            #region Constructor

            protected ClientBackupBaseClass(ProcessDescriptor processDescriptor, DataTransferProgress progressObject, Action<int> runPipe)
                : base(processDescriptor, progressObject, runPipe)
            {
                // Do nothing
            }

            #endregion /Constructor
            #region Methods

            /// <summary>
            /// Tells the server the client has finished sending the file, attaching any recorded
            /// client exception. If the call fails, it throws only when there is no client
            /// exception. This method runs inside a finally block, and an exception thrown there
            /// would replace the one already propagating, so a failed end call must not hide the
            /// original client error.
            /// </summary>
            protected void HandleEndFileBackup()
            {
                #region Variable declarations
                string functionName = MethodBase.GetCurrentMethod().Name;
                DataTransferProperties.WcfOptions wcfOptions = ProcessDescriptor.WcfOptions;
                #endregion /Variable declarations

                ProcessTrace(functionName, "Handling end of file backup");
                // An empty string is what the server receives when the client side succeeded.
                string clientErrors = "";

                if (ClientException != null)
                {
                    ProcessTrace(functionName, "Client exception is not null");
                    // Wraps the single exception in a one-item list, stamped with the local time,
                    // so it can be serialised as an error-message list.
                    List<ErrorMessage> err = new List<ErrorMessage> { ErrorMessageHandler.BuildFromException(DateTime.Now, ClientException) };
                    clientErrors = ErrorMessageHandler.ConvertToBase64String(err);
                }

                ProcessTrace(functionName, "Calling end file backup...");
                RemoteReturn ret = ProcessDescriptor.BackupServerProviderFactory.WanBackupOperationsProxy.EndFileBackup(wcfOptions.WanConnectionDetails, wcfOptions.SessionId, wcfOptions.VmId, wcfOptions.FileId, clientErrors);
                if (ret.ReturnResult != RemoteReturnResult.Success)
                {
                    ProcessTrace(functionName, $"EndFileBackup call failed with return code: {ret.ReturnCode} and return result: {ret.ReturnResult}");
                    // Only the success case escalates a failed end call. On the failure path the
                    // client exception is already propagating and keeps its place.
                    if (ClientException == null)
                    {
                        // The message has the form error code, separator, ReturnResult text,
                        // separator, ReturnCode, which is the same layout used by every
                        // remote-call failure in these classes.
                        throw new Exception(ErrorMessageHandler.ERR_PROCESSLOGIC_EndFileBackupRetFail_224 + ErrorMessageHandler.ErrorParameterSeperator + ret.ReturnResult.ToString() + ErrorMessageHandler.ErrorParameterSeperator + ret.ReturnCode);
                    }
                }

                ProcessTrace(functionName, "Exiting handle end file backup");
            }

            /// <summary>
            /// Polls the server every two seconds until it reports the file finished. It mirrors
            /// the server's percentage and phase into the progress object and then exchanges
            /// descriptors. The loop has no iteration limit of its own. It ends only when the
            /// server reports finished, or when a failed poll or a server-side error throws.
            /// </summary>
            protected void WaitForServerToComplete()
            {
                #region Variable declarations
                bool serverFinished = false;
                string functionName = MethodBase.GetCurrentMethod().Name;
                DataTransferProperties.WcfOptions wcfOptions = ProcessDescriptor.WcfOptions;
                #endregion /Variable declarations

                ProcessTrace(functionName, "Waiting for server complete...");

                float serverFinishedPercent = 0;
                string serverCurrentProcess = null;
                ErrorMessage serverFinishedErrors = null;

                while (serverFinished == false)
                {
                    #region Server progress poll
                    ProcessTrace(functionName, "Polling with: " + wcfOptions.FileId);
                    // Each poll overwrites all four out values, so only the latest percent,
                    // process name and errors are ever acted on. The process's abort control is
                    // passed along with the file id.
                    RemoteReturn ret = ProcessDescriptor.BackupServerProviderFactory.WanBackupOperationsProxy.PollServerSideFileReady(wcfOptions.WanConnectionDetails, wcfOptions.FileId,ProcessDescriptor.Control.Abort, out serverFinished, out serverFinishedPercent, out serverCurrentProcess, out serverFinishedErrors, ProcessDescriptor.LogProvider);
                    if (ret.ReturnResult != RemoteReturnResult.Success)
                    {
                        ProcessTrace(functionName, $"PollServerSideFileReady call failed with return code: {ret.ReturnCode} and return result: {ret.ReturnResult}");
                        // A transport or remote failure of the poll ends the wait immediately with
                        // its own error code, separate from errors the server reports about the
                        // file.
                        throw new Exception(ErrorMessageHandler.ERR_PROCESSLOGIC_PollServerReadyRetFail_225 + ErrorMessageHandler.ErrorParameterSeperator + ret.ReturnResult.ToString() + ErrorMessageHandler.ErrorParameterSeperator + ret.ReturnCode);
                    }

                    // A non-null error set means the server failed the file, even if it has not
                    // yet reported finished, so the check comes before any progress update.
                    if (serverFinishedErrors != null)
                    {
                        ProcessTrace(functionName, "Server encountered an error. Rebuilding exception");
                        Exception serverFinalException = null;
                        // Walks the items from last to first so that the first item becomes the
                        // outermost exception. For items A, B, C: C is built alone, then B wraps
                        // C, then A wraps B. The chain is A, then B, then C as inner exceptions.
                        for (int count = serverFinishedErrors.Items.Count - 1; count > -1; count--)
                        {
                            // Each rebuilt message is the item's error code followed by its
                            // parameters, each preceded by the error parameter separator.
                            string errMsg = serverFinishedErrors.Items[count].ErrorCode;
                            foreach (string thisParam in serverFinishedErrors.Items[count].ErrorParameters)
                            {
                                errMsg += ErrorMessageHandler.ErrorParameterSeperator + thisParam;
                            }

                            serverFinalException = serverFinalException == null ? new Exception(errMsg) : new Exception(errMsg, serverFinalException);
                        }
                        // The rebuilt chain is attached as the inner exception of a generic
                        // server-failure error. If the item list is empty, the inner exception
                        // stays null.
                        throw new Exception(ErrorMessageHandler.ERR_PROCESSLOGIC_ServerFail_226, serverFinalException);
                    }
                    #endregion

                    #region Progress handling

                    // What's running on the other side?
                    if (ProcessDescriptor.ProcessType != ProcessProperties.ProcessType.ClientRdBackupFull)
                    {
                        // Server progress is reported as a percentage, so the total is fixed at
                        // 100 and the float is truncated. For example, 57.8 shows as 57. The full
                        // remote-disk backup type skips this block, so its progress object keeps
                        // the values set by its own RunProcess.
                        ProgressObject.Total = 100;
                        ProgressObject.Current = (int)serverFinishedPercent;
                        // The phase comes from the server's description of the process it is
                        // running.
                        ProgressObject.Phase = DataTransferProgress.GetPhaseFromString(serverCurrentProcess);
                    }
                    #endregion /Progress handling

                    // Two-second pause (2000 milliseconds) between polls.
                    System.Threading.Thread.Sleep(2000);

                }// while

                ProcessTrace(functionName, "Waiting for server completed");

                // This is critical! This must be done during the backup process because
                // the next thing the process is going to do is to go away and get space required.
                // If is not done in the backup proper then the restore will fail because
                // the offsite stuff won't exist because the destination phase didn't complete
                ExchangeDescriptors();

                ProcessTrace(functionName, "Exiting method");
            }

            #endregion /Methods
        }

        /// <summary>
        /// Simplest backup. After StartFileBackup, it exchanges descriptors and runs the pipe, with
        /// no signature or paging databases involved. It then ends the file upload, waits for the
        /// server, and finalises.
        /// </summary>
        public class ClientSimpleBackup : ClientBackupBaseClass
        {
            #region Constructor

            /// <summary>
            /// Constructor
            /// </summary>
            public ClientSimpleBackup(ProcessDescriptor processDescriptor, DataTransferProgress progressObject, Action<int> runPipe)
                : base(processDescriptor, progressObject, runPipe)
            {
                // Do nothing
            }

            #endregion /Constructor
            #region RunProcess

            /// <summary>
            /// Runs the process
            /// </summary>
            public override void RunProcess()
            {
                #region Variable declarations
                string functionName = MethodBase.GetCurrentMethod().Name;

                ProgressObject.Phase = DataTransferPhase.TupPhase4;
                DataTransferProperties.WcfOptions wcfOptions = ProcessDescriptor.WcfOptions;
                // Becomes true only after the server wait returns. The outer finally block uses it
                // to decide whether a failed FinalizeFileBackup may throw, so a finalise failure
                // never replaces an exception that is already propagating.
                bool allGoodUpToEndFileBackup = false;
                #endregion /Variable declarations

                try
                {
                    ProcessTrace(functionName, "Sending start file backup command...");
                    bool sessionAlreadyConfigured;
                    // If this call fails, the throw happens before the inner try block, so no end
                    // call is sent. The outer finally block still sends FinalizeFileBackup.
                    RemoteReturn ret = ProcessDescriptor.BackupServerProviderFactory.WanBackupOperationsProxy.StartFileBackup(wcfOptions.WanConnectionDetails, wcfOptions.SessionId, wcfOptions.VmId, wcfOptions.FileId, false, out sessionAlreadyConfigured);
                    if (ret.ReturnResult != RemoteReturnResult.Success)
                    {
                        ProcessTrace(functionName, $"StartFileBackup call failed with return code: {ret.ReturnCode} and return result: {ret.ReturnResult}");
                        throw new Exception(ErrorMessageHandler.ERR_PROCESSLOGIC_StartFileBackupRetFail_227 + ErrorMessageHandler.ErrorParameterSeperator + ret.ReturnResult.ToString() + ErrorMessageHandler.ErrorParameterSeperator + ret.ReturnCode);
                    }

                    try
                    {
                        ProcessTrace(functionName, "Exchanging descriptors");
                        ExchangeDescriptors();

                        ProcessTrace(functionName, "Starting pipe...");
                        RunPipe(0);
                    }// try
                    catch (Exception allGoodUpToEndFileBackupException)
                    {
                        // Recording the exception before the finally block runs is what lets
                        // HandleEndFileBackup send it to the server. A bare throw keeps the
                        // original stack trace.
                        ClientException = allGoodUpToEndFileBackupException;
                        throw;
                    }
                    finally
                    {
                        // Runs on both success and failure of the pipe, so the server is always
                        // told the upload ended once StartFileBackup has succeeded.
                        HandleEndFileBackup();
                    }
                    ProgressObject.Phase = DataTransferPhase.EndingFile;
                    // Reached only when the pipe succeeded and the end call did not throw.
                    WaitForServerToComplete();

                    ProgressObject.Phase = DataTransferPhase.EndingFile;
                    allGoodUpToEndFileBackup = true;
                    ProcessTrace(functionName, "Run process completed");
                }// try
                finally
                {
                    // Close up shop
                    ProcessTrace(functionName, "Sending finalise file backup command");
                    // Runs on every exit from the outer try block, including a failed
                    // StartFileBackup, a failed pipe or a failed server wait.
                    RemoteReturn ret = ProcessDescriptor.BackupServerProviderFactory.WanBackupOperationsProxy.FinalizeFileBackup(wcfOptions.WanConnectionDetails, wcfOptions.FileId);
                    if (ret.ReturnResult != RemoteReturnResult.Success)
                    {
                        ProcessTrace(functionName, $"FinalizeFileBackup call failed with return code: {ret.ReturnCode} and return result: {ret.ReturnResult}");
                        // On failure paths this result is only traced, so the earlier exception
                        // still reaches the caller.
                        if (allGoodUpToEndFileBackup)
                        {
                            throw new Exception(ErrorMessageHandler.ERR_PROCESSLOGIC_FinalizeFileBackupRetFail_228 + ErrorMessageHandler.ErrorParameterSeperator + ret.ReturnResult.ToString() + ErrorMessageHandler.ErrorParameterSeperator + ret.ReturnCode);
                        }
                    }

                    ProcessTrace(functionName, "Done.");
                }// finally

            }// function RunProcess

            #endregion /RunProcess
        }// Class ClientSimpleBackup

        /// <summary>
        /// Full remote-disk backup. Before the pipe, it fetches the signature database and, when
        /// the primary file is treated, the paging database. After the server finishes, it merges
        /// signature databases when the offsite copy is treated, puts the signature database
        /// offsite, and copies any previous extents database offsite.
        /// </summary>
        public class ClientRdBackupFull : ClientBackupBaseClass
        {
            #region Constructor

            /// <summary>
            /// Constructor
            /// </summary>
            public ClientRdBackupFull(ProcessDescriptor processDescriptor, DataTransferProgress progressObject, Action<int> runPipe)
                : base(processDescriptor, progressObject, runPipe)
            {
                // Do nothing
            }

            #endregion /Constructor
            #region RunProcess

            /// <summary>
            /// Runs the process
            /// </summary>
            public override void RunProcess()
            {
                #region Variable declarations
                string functionName = MethodBase.GetCurrentMethod().Name;

                ProcessTrace(functionName, "Running process");
                // Starts at the StartingUp phase. The server wait later leaves this process type's
                // progress untouched.
                ProgressObject.Phase = DataTransferPhase.StartingUp;
                DataTransferProperties.WcfOptions wcfOptions = ProcessDescriptor.WcfOptions;
                bool allGoodUpToEndFileBackup = false;
                #endregion /Variable declarations

                try
                {
                    ProcessTrace(functionName, "Sending start file backup command");
                    bool sessionAlreadyConfigured;
                    RemoteReturn ret = ProcessDescriptor.BackupServerProviderFactory.WanBackupOperationsProxy.StartFileBackup(wcfOptions.WanConnectionDetails, wcfOptions.SessionId, wcfOptions.VmId, wcfOptions.FileId, false, out sessionAlreadyConfigured);
                    if (ret.ReturnResult != RemoteReturnResult.Success)
                    {
                        ProcessTrace(functionName, $"StartFileBackup call failed with return code: {ret.ReturnCode} and return result: {ret.ReturnResult}");
                        throw new Exception(ErrorMessageHandler.ERR_PROCESSLOGIC_StartFileBackupRetFail_229 + ErrorMessageHandler.ErrorParameterSeperator + ret.ReturnResult.ToString() + ErrorMessageHandler.ErrorParameterSeperator + ret.ReturnCode);
                    }

                    try
                    {
                        ProcessTrace(functionName, "Exchanging descriptors");
                        ExchangeDescriptors();

                        ProcessTrace(functionName, "Getting signature DB");
                        GetSignatureDb(false);

                        // The paging database is needed only when the primary file is not
                        // plaintext.
                        if (!Treatment.IsPlaintext(ProcessDescriptor.Treatments.PrimaryTreatment))
                        {
                            ProcessTrace(functionName, "Getting paging DB");
                            GetPagingDb();
                        }

                        // Progress is switched to the full-pipe phase just before the data is
                        // sent.
                        ProgressObject.Phase = DataTransferPhase.PipeFull;

                        ProcessTrace(functionName, "Starting pipe...");
                        RunPipe(0);
                    }// try
                    catch (Exception allGoodUpToEndFileBackupException)
                    {
                        // Copy the exception to the global relay variable and rethrow
                        ProcessTrace(functionName, "Re-throwing client excpetion");
                        ClientException = allGoodUpToEndFileBackupException;
                        throw;
                    }
                    finally
                    {
                        HandleEndFileBackup();
                    }
                    // Inside the outer try block but after the inner one. If it throws,
                    // ClientException is not set, and EndFileBackup has already been sent by then.
                    WaitForServerToComplete();

                    ProgressObject.Phase = DataTransferPhase.EndingFile;
                    // The merge depends on the offsite treatment, while the paging-database fetch
                    // above depends on the primary treatment. The two can differ.
                    if (!Treatment.IsPlaintext(ProcessDescriptor.Treatments.OffsiteTreatment))
                    {
                        ProcessTrace(functionName, "Offsite required some kind of treatment - Merging signature databases");
                        // Merges the seed signature database with the verification database
                        // produced during the pipe. The using block disposes the merger even if
                        // the merge throws.
                        using (SignatureMergeFull signatureMerge = new SignatureMergeFull(ProcessDescriptor.FileNames.Source.TempFolder.SignatureDbSeed, ProcessDescriptor.FileNames.Source.TempFolder.SignatureDbVerification))
                        {
                            signatureMerge.Open();
                            signatureMerge.MergeData(ProcessDescriptor.LogProvider);
                        }
                    }

                    ProcessTrace(functionName, "Putting signature DB offsite");
                    // Runs whether or not a merge took place.
                    PutSignatureDbOffsite(false);

                    // Get the previous extents database, if it exists
                    if (FileOp.Exists(ProcessDescriptor.FileNames.Primary.Helper.ExtentsDb))
                    {
                        ProcessTrace(functionName, "Previous extents file exists...");
                        // Returns whether the extents database was actually obtained. It is put
                        // offsite only when it was.
                        bool fileExists = GetExtentsDb(false);
                        if (fileExists)
                        {
                            // And put it away
                            ProcessTrace(functionName, "Putting extents file offsite...");
                            PutExtentsDbOffsite(false);
                        }
                    }
                    else
                    {
                        ProcessTrace(functionName, "Previous extents file does not exist.");
                    }

                    // Everything after the inner try block, including the merge, the signature put
                    // and the extents copy, must succeed before this flag is set. A failure in
                    // those steps propagates without being sent to the server as a client error,
                    // and a failed finalise is then only traced.
                    allGoodUpToEndFileBackup = true;
                    ProcessTrace(functionName, "Run process completed");

                }// try
                finally
                {
                    // Close up shop
                    ProcessTrace(functionName, "Sending finalise file backup command...");
                    RemoteReturn ret = ProcessDescriptor.BackupServerProviderFactory.WanBackupOperationsProxy.FinalizeFileBackup(wcfOptions.WanConnectionDetails, wcfOptions.FileId);
                    if (ret.ReturnResult != RemoteReturnResult.Success)
                    {
                        ProcessTrace(functionName, $"FinalizeFileBackup call failed with return code: {ret.ReturnCode} and return result: {ret.ReturnResult}");
                        if (allGoodUpToEndFileBackup)
                        {
                            throw new Exception(ErrorMessageHandler.ERR_PROCESSLOGIC_FinalizeFileBackupRetFail_230 + ErrorMessageHandler.ErrorParameterSeperator + ret.ReturnResult.ToString() + ErrorMessageHandler.ErrorParameterSeperator + ret.ReturnCode);
                        }
                    }

                    ProcessTrace(functionName, "Done.");
                }// finally

            }// function RunProcess

            #endregion /RunProcess
        }// Class ClientRDBackupFull

        /// <summary>
        /// Incremental remote-disk backup. It compares the current signatures with the offsite copy
        /// to build a plaintext delta database, then sends only the changed data through the pipe.
        /// Unlike the full backup, the signature merge, the delta upload and the extents copy all
        /// run inside the inner try block, before EndFileBackup, so their failures are reported to
        /// the server.
        /// </summary>
        public class ClientRdBackupIncremental : ClientBackupBaseClass
        {
            #region Constructor

            /// <summary>
            /// Constructor
            /// </summary>
            public ClientRdBackupIncremental(ProcessDescriptor processDescriptor, DataTransferProgress progressObject, Action<int> runPipe)
                : base(processDescriptor, progressObject, runPipe)
            {
                // Do nothing
            }

            #endregion /Constructor
            #region RunProcess

            /// <summary>
            /// Runs the process
            /// </summary>
            public override void RunProcess()
            {
                #region Variable declarations
                string functionName = MethodBase.GetCurrentMethod().Name;

                ProcessTrace(functionName, "Running process");
                ProgressObject.Phase = DataTransferPhase.StartingUp;
                DataTransferProperties.WcfOptions wcfOptions = ProcessDescriptor.WcfOptions;
                bool allGoodUpToEndFileBackup = false;
                #endregion /Variable declarations

                try
                {
                    ProcessTrace(functionName, "Sending start file backup command");
                    bool sessionAlreadyConfigured;
                    RemoteReturn ret = ProcessDescriptor.BackupServerProviderFactory.WanBackupOperationsProxy.StartFileBackup(wcfOptions.WanConnectionDetails, wcfOptions.SessionId, wcfOptions.VmId, wcfOptions.FileId, false, out sessionAlreadyConfigured);
                    if (ret.ReturnResult != RemoteReturnResult.Success)
                    {
                        ProcessTrace(functionName, $"StartFileBackup call failed with return code: {ret.ReturnCode} and return result: {ret.ReturnResult}");
                        throw new Exception(ErrorMessageHandler.ERR_PROCESSLOGIC_StartFileBackupRetFail_231 + ErrorMessageHandler.ErrorParameterSeperator + ret.ReturnResult.ToString() + ErrorMessageHandler.ErrorParameterSeperator + ret.ReturnCode);
                    }

                    try
                    {
                        ProcessTrace(functionName, "Exchanging descriptors");
                        ExchangeDescriptors();

                        ProcessTrace(functionName, "Getting signature DB");
                        GetSignatureDb(false);

                        ProcessTrace(functionName, "Getting signature DB from offsite");
                        // Brings the offsite signature database into the temp folder as the seed
                        // offsite copy that the comparison below reads.
                        GetSignatureDbOffsite(false, false);

                        ProcessTrace(functionName, "Comparing signatures");
                        // Compares the current seed signatures with the offsite copy and writes
                        // the changed blocks into the plaintext delta database.
                        using (SignatureCompare signatureCompare = new SignatureCompare(ProcessDescriptor.FileNames.Source.TempFolder.SignatureDbSeed, ProcessDescriptor.FileNames.Source.TempFolder.SignatureDbSeedOffsiteCopy, ProcessDescriptor.FileNames.Source.TempFolder.DeltaDbPlain))
                        {
                            signatureCompare.Open();
                            signatureCompare.CompareExistingFiles();
                            // Stores the changed-data size in the descriptor before the second
                            // descriptor exchange below.
                            ProcessDescriptor.FileSizes.Offsite.DumpChangesPlaintext = signatureCompare.GetChangedData();
                        }

                        ProcessTrace(functionName, "Exchanging descriptors");
                        // A second exchange, made after the changed-data size has been updated in
                        // the descriptor.
                        ExchangeDescriptors();

                        // Progress maxima are recalculated from the updated descriptor before the
                        // pipe starts.
                        ProcessDescriptorBuilder.UpdateProgressMaxFromProcessLogic(ProcessDescriptor);

                        if (!Treatment.IsPlaintext(ProcessDescriptor.Treatments.PrimaryTreatment))
                        {
                            ProcessTrace(functionName, "Getting paging DB");
                            GetPagingDb();
                        }

                        ProgressObject.Phase = DataTransferPhase.PipeSkipDataSendOrig;

                        ProcessTrace(functionName, "Starting pipe...");
                        // The pipe runs in a phase that skips data and sends the originals, so
                        // only the delta is transferred.
                        RunPipe(0);
                        ProgressObject.Phase = DataTransferPhase.TupPhase1;
                        // Progress restarts at zero for the post-pipe upload steps.
                        ProgressObject.Current = 0;

                        if (!Treatment.IsPlaintext(ProcessDescriptor.Treatments.OffsiteTreatment))
                        {
                            ProcessTrace(functionName, "Offsite required some kind of treatment - Merging databases");
                            // Delta merge inputs: the seed and verification signature databases,
                            // the offsite signature copy, the plaintext delta database, and the
                            // latest plaintext sizes on both primary and offsite.
                            using (SignatureMergeDelta signatureMerge = new SignatureMergeDelta(ProcessDescriptor.FileNames.Source.TempFolder.SignatureDbSeed,
                                                                                       ProcessDescriptor.FileNames.Source.TempFolder.SignatureDbVerification,
                                                                                       ProcessDescriptor.FileNames.Source.TempFolder.SignatureDbSeedOffsiteCopy,
                                                                                       ProcessDescriptor.FileNames.Source.TempFolder.DeltaDbPlain,
                                                                                       ProcessDescriptor.FileSizes.Primary.LatestSizeExistingPlaintext,
                                                                                       ProcessDescriptor.FileSizes.Offsite.LatestSizeExistingPlaintext))
                            {
                                signatureMerge.Open();
                                signatureMerge.MergeData(false);
                            }

                            ProcessTrace(functionName, "Putting signature DB offsite");
                            // The merged signature database is put offsite with a true argument,
                            // while the plaintext offsite path below passes false.
                            PutSignatureDbOffsite(true);
                        }
                        else
                        {
                            ProcessTrace(functionName, "Putting signature DB offsite");
                            PutSignatureDbOffsite(false);
                        }

                        ProcessTrace(functionName, "Putting delta DB offsite");
                        // The delta database is uploaded on both treatment paths.
                        PutDeltaDbOffsite();

                        // Get the Extents database, if it exists
                        if (FileOp.Exists(ProcessDescriptor.FileNames.Primary.Helper.ExtentsDb))
                        {
                            ProcessTrace(functionName, "Previous extents file exists...");
                            // The extents database is put offsite only if it was actually fetched.
                            bool fileExists = GetExtentsDb(false);
                            if (fileExists)
                            {
                                // And put it away
                                ProcessTrace(functionName, "Putting extents file offsite...");
                                PutExtentsDbOffsite(false);
                            }
                        }
                        else
                        {
                            ProcessTrace(functionName, "Previous extents file does not exist.");
                        }

                        ProcessTrace(functionName, "Upload phase completed");
                    }// try
                    catch (Exception allGoodUpToEndFileBackupException)
                    {
                        // Copy the exception to the global relay variable and rethrow
                        ProcessTrace(functionName, "Re-throwing client exception");
                        ClientException = allGoodUpToEndFileBackupException;
                        throw;
                    }
                    finally
                    {
                        // Sends EndFileBackup with ClientException already set when any step in
                        // the inner try block failed.
                        HandleEndFileBackup();
                    }
                    WaitForServerToComplete();
                    ProgressObject.Phase = DataTransferPhase.EndingFile;

                    // Set only after the server wait succeeds, so a failed FinalizeFileBackup
                    // throws only on a fully successful run.
                    allGoodUpToEndFileBackup = true;
                    ProcessTrace(functionName, "Run process completed");
                }// try
                finally
                {
                    // Close up shop
                    ProcessTrace(functionName, "Sending finalise file backup command");
                    // Sent on every exit once the outer try block was entered, including a failed
                    // StartFileBackup.
                    RemoteReturn ret = ProcessDescriptor.BackupServerProviderFactory.WanBackupOperationsProxy.FinalizeFileBackup(wcfOptions.WanConnectionDetails, wcfOptions.FileId);
                    if (ret.ReturnResult != RemoteReturnResult.Success)
                    {
                        ProcessTrace(functionName, $"FinalizeFileBackup call failed with return code: {ret.ReturnCode} and return result: {ret.ReturnResult}");
                        if (allGoodUpToEndFileBackup)
                        {
                            throw new Exception(ErrorMessageHandler.ERR_PROCESSLOGIC_FinalizeFileBackupRetFail_232 + ErrorMessageHandler.ErrorParameterSeperator + ret.ReturnResult.ToString() + ErrorMessageHandler.ErrorParameterSeperator + ret.ReturnCode);
                        }
                    }

                    ProcessTrace(functionName, "Done");
                }// finally

            }// function RunProcess

            #endregion /RunProcess
        }// Class ClientRDBackupIncremental

        /// <summary>
        /// Computes how much space the offsite copy needs. The result goes into DumpChangesTreated,
        /// and the plaintext changed size goes into DumpChangesPlaintext. A full backup uses the
        /// file sizes already known. Otherwise the size comes from a signature comparison and, for
        /// a treated primary file, from the treated length of every changed block.
        /// </summary>
        public class ClientGetSpaceRequired : BaseProcessLogic
        {
            #region Constructor

            /// <summary>
            /// Constructor
            /// </summary>
            public ClientGetSpaceRequired(ProcessDescriptor processDescriptor, DataTransferProgress progressObject, Action<int> runPipe)
                : base(processDescriptor, progressObject, runPipe)
            {
                // Do nothing
            }

            #endregion /Constructor
            #region RunProcess

            /// <summary>
            /// Runs the process
            /// </summary>
            public override void RunProcess()
            {
                #region Variable Declarations
                string functionName = MethodBase.GetCurrentMethod().Name;
                // Assigned on every branch before its single use at the end of the method.
                long sizeRequired;

                ProcessTrace(functionName, "Running process");
                #endregion /Variable Declarations

                #region Full backup
                if (ProcessDescriptor.Options.FullBackup)
                {
                    ProcessTrace(functionName, "Get space required - full backup");
                    if (Treatment.IsPlaintext(ProcessDescriptor.Treatments.PrimaryTreatment ))
                    {
                        // Primary file is plaintext - required size is half the size of the original file
                        sizeRequired = ProcessDescriptor.FileSizes.Primary.LatestSizeExistingPlaintext;
                        // Integer halving of the plaintext size. For example, 10,000,000 gives
                        // 5,000,000 and 7 gives 3.
                        sizeRequired = sizeRequired / 2; 
                    }
                    else
                    {
                        // Primary file is treated - required size is the size of the treated file
                        sizeRequired = ProcessDescriptor.FileSizes.Primary.LatestSizeExistingTreated;
                    }

                    // A full backup counts the whole plaintext file as changed.
                    ProcessDescriptor.FileSizes.Offsite.DumpChangesPlaintext = ProcessDescriptor.FileSizes.Primary.LatestSizeExistingPlaintext;
                }
                #endregion /Full backup
                #region Incremental/Simple backup
                else
                {
                    ProcessTrace(functionName, "Exchanging descriptors");
                    ExchangeDescriptors();

                    ProcessTrace(functionName, "Getting signature DB from offsite");
                    // Here the offsite signature database is fetched before the local one, the
                    // reverse of the incremental backup's order. The second argument is true here
                    // and false there.
                    GetSignatureDbOffsite(false, true);

                    ProcessTrace(functionName, "Getting signature DB");
                    GetSignatureDb(false);

                    ProcessTrace(functionName, "Comparing signatures");
                    using (SignatureCompare signatureCompare = new SignatureCompare(ProcessDescriptor.FileNames.Source.TempFolder.SignatureDbSeed,
                                                                                    ProcessDescriptor.FileNames.Source.TempFolder.SignatureDbSeedOffsiteCopy,
                                                                                    ProcessDescriptor.FileNames.Source.TempFolder.DeltaDbPlain))
                    {
                        signatureCompare.Open();
                        signatureCompare.CompareExistingFiles();
                        // The comparison's changed-data size becomes the starting estimate.
                        sizeRequired = signatureCompare.GetChangedData();
                        // Stored before any halving or treated recalculation, so
                        // DumpChangesPlaintext always holds the unadjusted plaintext changed size.
                        ProcessDescriptor.FileSizes.Offsite.DumpChangesPlaintext = sizeRequired;
                    }

                    ProcessTrace(functionName, "Size required = " + sizeRequired);

                    #region Offsite required the file to be treated - must pay special attention
                    if (!Treatment.IsPlaintext(ProcessDescriptor.Treatments.PrimaryTreatment))
                    {
                        // Need to read through the delta database and look at each entry. Make calls to the paging stream, realise the original and whack in another calc);
                        ProcessTrace(functionName, "Getting paging DB");
                        // The paging database maps original blocks to their treated lengths in the
                        // primary file.
                        GetPagingDb();

                        PagingStreamConfiguration pagingStreamConfig = new PagingStreamConfiguration(ProcessDescriptor.FileNames.Source.TempFolder.PagingDb, true, false, false);
                        // The cache is configured with an empty range list.
                        CacheConfiguration cacheConfig = new CacheConfiguration(new Range[] { });
                        using (PagingStream pagingStream = new PagingStream(pagingStreamConfig,
                            cacheConfig,
                            ProcessDescriptor.FileNames.Primary.Main.PrimaryTs,
                            ProcessDescriptor.LogProvider))
                        {
                            // Discards the plaintext estimate. The result becomes the sum of
                            // treated lengths of the changed blocks only.
                            sizeRequired = 0;
                            using (Delta delta = new Delta(ProcessDescriptor.FileNames.Source.TempFolder.DeltaDbPlain))
                            {
                                delta.Open(true);
                                // LoopDelta yields plain objects, and any item that is not a
                                // DeltaEntry is skipped by the null check after the cast.
                                foreach (object thisObj in delta.LoopDelta())
                                {
                                    Lannoto.Providers.V6DT.Databases.Descriptors.Table.DeltaEntry thisEntry = thisObj as Lannoto.Providers.V6DT.Databases.Descriptors.Table.DeltaEntry;
                                    if (thisEntry != null)
                                    {
                                        // Adds the treated length of the block at the entry's
                                        // original offset. For example, three changed blocks of
                                        // 4096, 3900 and 4096 treated bytes give 12092.
                                        sizeRequired += pagingStream.GetTreatedLengthOfBlock(thisEntry.OrigOffset);
                                    }
                                }
                            }
                        }
                    }
                    #endregion /Offsite required the file to be treated - must pay special attention
                    #region Offsite is able to take the file as is - will want to do a dump
                    else
                    {
                        // Halve the size of the changed data.
                        sizeRequired /= 2;
                    }
                    #endregion /Offsite is able to take the file as is - will want to do a dump
                }// if
                #endregion /Incremental/Simple backup

                // Both the full and incremental paths converge here, so DumpChangesTreated always
                // receives the final figure.
                ProcessDescriptor.FileSizes.Offsite.DumpChangesTreated = sizeRequired;
                ProcessTrace(functionName, "Calculated size required as: " + sizeRequired);
            }// function RunProcess

            #endregion /RunProcess
        }

        /// <summary>
        /// Restores a file by starting the restore on the server, sizing the active data from the
        /// offsite extents database, checking datastore space, and running the pipe. It always
        /// sends EndFileRestore once the restore has started. It keeps its client exception in a
        /// local variable, because it does not derive from the backup base class.
        /// </summary>
        public class ClientSimpleRestore : BaseProcessLogic
        {
            #region Constructor

            /// <summary>
            /// Constructor
            /// </summary>
            public ClientSimpleRestore(ProcessDescriptor processDescriptor, DataTransferProgress progressObject, Action<int> runPipe)
                : base(processDescriptor, progressObject, runPipe)
            {
                // Do nothing
            }

            #endregion /Constructor
            #region RunProcess

            /// <summary>
            /// Runs the process
            /// </summary>
            public override void RunProcess()
            {
                #region Variable Declarations
                // Set only in the catch block. The finally block uses it to decide what to send
                // and whether an end failure may throw.
                Exception clientException = null;
                ProgressObject.Phase = DataTransferPhase.StartingUp;

                string functionName = MethodBase.GetCurrentMethod().Name;

                ProcessTrace(functionName, "Running process");
                DataTransferProperties.WcfOptions wcfOptions = ProcessDescriptor.WcfOptions;
                #endregion /Variable Declarations

                // Descriptors are exchanged once before the restore starts and again inside the
                // try block below.
                ExchangeDescriptors();
                
                ProcessTrace(functionName, "Sending start file restore command");
                bool sessionAlreadyConfigured;
                // A failure here throws before the try block, so no EndFileRestore is sent.
                RemoteReturn ret = ProcessDescriptor.BackupServerProviderFactory.WanRestoreOperationsProxy.StartFileRestore(wcfOptions.WanConnectionDetails, wcfOptions.SessionId, wcfOptions.VmId, wcfOptions.FileId, false, out sessionAlreadyConfigured);
                if (ret.ReturnResult != RemoteReturnResult.Success)
                {
                    ProcessTrace(functionName, $"StartFileRestore call failed with return code: {ret.ReturnCode} and return result: {ret.ReturnResult}");
                    throw new Exception(ErrorMessageHandler.ERR_PROCESSLOGIC_StartFileRestoreRetFail_233 + ErrorMessageHandler.ErrorParameterSeperator + ret.ReturnResult.ToString() + ErrorMessageHandler.ErrorParameterSeperator + ret.ReturnCode);
                }

                try
                {
                    ProcessTrace(functionName, "Exchanging descriptors");
                    ExchangeDescriptors();

                    // We need to find out whether an extents file exists first.
                    // We don't have a dump
                    if (!String.IsNullOrEmpty(ProcessDescriptor.FileNames.Offsite.Helper.ExtentsDb))
                    {
                        ProcessTrace(functionName, "Getting extents database");
                        // Fetched only when the offsite descriptor names an extents database.
                        GetExtentsDbOffsite();
                    }
                    else
                    {
                        ProcessTrace(functionName, "Extents database does not exist");
                    }

                    // The decision rests on whether the file is present in the temp folder, not on
                    // whether the fetch above ran.
                    if (FileOp.Exists(ProcessDescriptor.FileNames.Source.TempFolder.ExtentsDb))
                    {
                        // We'll try to load the file
                        ProcessTrace(functionName, "Managed to get extents database");
                        using (ActiveExtents activeExtents = new ActiveExtents(ProcessDescriptor.FileNames.Source.TempFolder.ExtentsDb, ProcessDescriptor.LogProvider))
                        {
                            ProcessTrace(functionName, "Setting extent of active areas for progress purposes...");
                            activeExtents.Open(true);
                            // The total length of all active extents becomes the size used for
                            // progress and for the space check.
                            ProcessDescriptor.FileSizes.Source.RestoreVersionSizeActive = activeExtents.GetTotalExtentLength();
                            ProcessTrace(functionName, "Set at: " + ProcessDescriptor.FileSizes.Source.RestoreVersionSizeActive);

                            // Make sure the datastore has room for the active data
                            if (ProcessDescriptor.Details.DatastoreFreeSpace > 0 && ProcessDescriptor.FileSizes.Source.RestoreVersionSizeActive > ProcessDescriptor.Details.DatastoreFreeSpace)
                            {
                                // Free space of zero or less skips the check. For example, 50 GB
                                // active with 40 GB free throws, and the message carries both
                                // sizes in human-readable form.
                                throw new Exception("ALTERR_PROCESSLOGIC_534" + ErrorMessageHandler.ErrorParameterSeperator + StringUtilities.FormatBytesAsHumanReadable(ProcessDescriptor.FileSizes.Source.RestoreVersionSizeActive) + ErrorMessageHandler.ErrorParameterSeperator + StringUtilities.FormatBytesAsHumanReadable(ProcessDescriptor.Details.DatastoreFreeSpace));
                            }
                        }
                    }
                    else
                    {
                        ProcessTrace(functionName, "Previous extents file does not exist.");
                        // No extents? then there's nothing to restore. We're restoring a file of an empty disk
                        ProcessDescriptor.FileSizes.Source.RestoreVersionSizeActive = 0;
                    }
                    

                    // Progress maxima are recalculated after the active restore size is known,
                    // including the zero case.
                    ProcessDescriptorBuilder.UpdateProgressMaxFromProcessLogic(ProcessDescriptor);

                    ProgressObject.Phase = DataTransferPhase.PipeFullDataSeed;

                    ProcessTrace(functionName, "Starting pipe...");
                    // Progress is switched to the full data-seed phase before the pipe runs.
                    RunPipe(0);
                }
                catch (Exception outerException)
                {
                    ProcessTrace(functionName, "Re-throwing client exception");
                    // Recorded before the finally block runs, so the end call can carry the error.
                    clientException = outerException;
                    throw;
                }
                finally
                {
                    // If we're successful we don't want to send a blank error - this will make the server end it quicker
                    string outerFail = "";
                    if (clientException != null)
                    {
                        // The error is serialised as a one-item, timestamped error-message list.
                        outerFail = ErrorMessageHandler.ConvertToBase64String(new List<ErrorMessage> { ErrorMessageHandler.BuildFromException(DateTime.Now, clientException) });
                    }

                    ProcessTrace(functionName, "Sending end file restore command");
                    ret = ProcessDescriptor.BackupServerProviderFactory.WanRestoreOperationsProxy.EndFileRestore(wcfOptions.WanConnectionDetails, wcfOptions.SessionId, wcfOptions.VmId, wcfOptions.FileId, 0, outerFail);
                    if (ret.ReturnResult != RemoteReturnResult.Success)
                    {
                        ProcessTrace(functionName, $"EndFileRestore call failed with return code: {ret.ReturnCode} and return result: {ret.ReturnResult}");
                        // Only a successful restore escalates a failed end call. Otherwise the
                        // original exception keeps propagating.
                        if (clientException == null)
                        {
                            throw new Exception(ErrorMessageHandler.ERR_PROCESSLOGIC_EndFileRestoreRetFail_234 + ErrorMessageHandler.ErrorParameterSeperator + ret.ReturnResult.ToString() + ErrorMessageHandler.ErrorParameterSeperator + ret.ReturnCode);
                        }
                    }
                }

                ProcessTrace(functionName, "Done");
                // Reached only when the pipe and the end call both succeeded.
                ProgressObject.Phase = DataTransferPhase.EndingFile;
            }
            #endregion /RunProcess
        }
        #endregion /Classes
        #region RD Restore
        /// <summary>
        /// Adds nothing to the simple restore, so an RD restore runs exactly the same RunProcess.
        /// </summary>
        public class ClientRdRestore : ClientSimpleRestore
        {
            /// <summary>
            /// Constructor
            /// </summary>
            public ClientRdRestore(ProcessDescriptor processDescriptor, DataTransferProgress progressObject, Action<int> runPipe)
                : base(processDescriptor, progressObject, runPipe)
            {
                // Do nothing
            }
        }// Class ClientRdRestore
        #endregion /RD Restore
    }// class ClientLogic
    /// @endcond
}// namespace
