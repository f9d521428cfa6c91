/*
 * Drives a VSS-consistent snapshot of a VMware virtual machine by pushing a helper program into
 * the guest and exchanging line-based text commands with it through VMware guest operations. When
 * that helper path fails, it falls back to a VMware Tools quiesced snapshot, and then to a
 * crash-consistent snapshot. CheckServiceStatus checks the VM, its tools and the guest service
 * before any backup. On the helper path, PerformShadowCopy starts a guest session, creates the
 * RequestSender that carries the VSS requests, freezes the guest, takes the VMware snapshot and
 * thaws it. The session then stays open until BackupComplete reports the outcome, deregisters the
 * writer, quits the helper, collects its logs and ends the session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Lannoto.Common.Tracing;
using Lannoto.Contracts;
using static Lannoto.Contracts.Data.HostManagement.Vss;
using static Lannoto.Contracts.Data.Vmware.GuestHelper;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.Resources.Strings;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Vim25Api;
using Version = System.Version;

namespace Lannoto.Providers.Vmware.Guest
{
    public partial class VmwareGuestHelperProvider : IVmwareGuestHelperProvider, IDisposable
    {
        //VM
        private readonly SessionManager session;

        //VM helpers
        private readonly GuestOperations guestOperations;
        /// <summary>
        /// Not readonly, because a new sender is created for each session that PerformShadowCopy
        /// starts on the helper path. It stays null until then, which is why IsHelperResponsive
        /// checks it.
        /// </summary>
        private RequestSender requestSender;

        /// <summary>
        /// Guest credentials used for every guest operation here: file pushes, service commands,
        /// log retrieval and the RequestSender.
        /// </summary>
        private NamePasswordAuthentication guestAuth;
        /// <summary>
        /// Performs the VMware-side snapshot work: deleting an old snapshot, the freeze snapshot,
        /// completing or releasing it, and the Tools and crash-consistent fallbacks.
        /// </summary>
        private readonly IVmwareBackupProvider vmwareBackupProvider;
        private readonly VirtualMachineBase vm;
        /// <summary>
        /// Local folder given to the snapshot calls; GetLogFiles also downloads the guest logs into
        /// it and zips them there.
        /// </summary>
        private readonly string tempFolder;

        //GuestOps dirs
        private string serviceDropFolder;
        /// <summary>
        /// Guest folder name returned by StartSession; the RequestSender and the log retrieval both
        /// work against it.
        /// </summary>
        private string sessionDropFolder;

        public void Dispose()
        {
            // Only the session manager is released here; the request sender and guest operations
            // are left as they are.
            session.Dispose();
        }

        #region Logging

        [DebuggerStepThrough]
        private void Log(MethodBase methodBase, Exception ex, string text, params object[] obj)
        {
            // A null argument array is replaced so that string.Format below always gets an array.
            obj = obj ?? new object[] { };

            // With no log provider, nothing is written, not even to the console.
            if (LogProvider == null) return;
            try
            {
                // If the text has braces that don't match the arguments, the format error is
                // swallowed and the raw text is logged instead.
                text = string.Format(text, obj);
            }
            catch
            {
            }

            if (ex == null)
                LogProvider.Trace(this, methodBase, text);
            else
                LogProvider.Trace(this, methodBase, text, ex);

            // Echoes the message to the console when the process runs interactively, such as under
            // a console host.
            if (Environment.UserInteractive)
                Console.WriteLine(text);
        }

        private ILogProvider LogProvider { get; set; }

        #endregion

        /// <summary>
        /// Checks run in a fixed order: VM powered on, VMware Tools running, service ping, then
        /// version. The first two failures return NotApplicable with an exception. A failed ping
        /// returns NotInstalled and leaves the exception null. A version check that throws returns
        /// NotInstalled with that exception.
        /// </summary>
        public VssAgentStatus CheckServiceStatus(out Exception exception)
        {
            var method = MethodBase.GetCurrentMethod();
            Log(method, null, "Checking guest agent service status");
            exception = null;
            try
            {
                bool isvmUp, vmTools;
                // Any exception from this status probe is caught below and reported as
                // NotApplicable.
                guestOperations.CheckVmStatus(out isvmUp, out vmTools);
                if (!isvmUp)
                {
                    Log(method, null, "VM is not running");
                    exception = new Exception("ALTERR_GUESTPROVIDER_016");
                    return VssAgentStatus.NotApplicable;
                }
                if (!vmTools)
                {
                    Log(method, null, "VMware tools are not running on the VM");
                    exception = new Exception("ALTERR_GUESTPROVIDER_017");
                    return VssAgentStatus.NotApplicable;
                }
            }
            catch (Exception ex)
            {
                exception = ex;
                Log(method, ex, "ALTERR_GUESTPROVIDER_015");
                return VssAgentStatus.NotApplicable;
            }

            // Gives the ping 30 seconds. A false result covers both a reply other than "OK" and
            // any exception inside PingService.
            if (PingService(TimeSpan.FromSeconds(30)) == false)
            {
                Log(method, null, "Service is not running");
                return VssAgentStatus.NotInstalled;
            }

            try
            {
                Log(method, null, "Service is running, checking version");
                var version = CheckVersion();
                Log(method, null, "retrieved version number: {0}", version);
                // Only the exact string "1.0" counts as current; any other value, including an
                // empty one, returns NeedsUpgrade.
                if (version == "1.0")
                {
                    Log(method, null, "version is up to date");
                    return VssAgentStatus.UpToDate;
                }
                Log(method, null, "version needs an upgrade");
                return VssAgentStatus.NeedsUpgrade;
            }
            catch (Exception ex)
            {
                Log(method, ex, "An error occurred while checking the version number");
                exception = ex;
                return VssAgentStatus.NotInstalled;
            }
        }

        /// <summary>
        /// The default timeout is TimeSpan.Zero, and it is passed unchanged to the guest operation.
        /// </summary>
        private bool PingService(TimeSpan timeout = default(TimeSpan))
        {
            var method = MethodBase.GetCurrentMethod();
            try
            {
                Log(method, null, "Pinging guest service on vm: {0}", vm.VirtualMachineName);
                var result = guestOperations.PerformGuestServiceOperation(serviceDropFolder, guestAuth, GuestServiceOperation.Ping, timeout: timeout);
                Log(method, null, "Converting response to ASCII");
                // The reply arrives as bytes and is read as ASCII text.
                var returnMessage = Encoding.ASCII.GetString(result);
                // This message is logged before the reply is checked, so it appears even when the
                // method returns false.
                Log(method, null, "Ping was successful");
                // Only a reply that is exactly "OK" counts, with no trailing newline or extra
                // lines.
                return returnMessage == "OK";
            }
            catch (Exception ex)
            {
                Log(method, ex, "Ping was unsuccessful");
                return false;
            }
        }

        private string CheckVersion()
        {
            return CheckVersion(guestAuth);
        }
        /// <summary>
        /// The reply is split on '\n'. Its first line is a status, and on success the second line
        /// holds the version. For example, "OK\n1.0" returns "1.0". A reply of "OK" alone returns a
        /// substitute "1.0". A reply of "OK\n" returns "", which CheckServiceStatus treats as
        /// needing an upgrade.
        /// </summary>
        private string CheckVersion(GuestAuthentication auth)
        {
            var method = MethodBase.GetCurrentMethod();

            Log(method, null, "Checking service version");
            var result = guestOperations.PerformGuestServiceOperation(serviceDropFolder, auth, GuestServiceOperation.CheckVersion);
            Log(method, null, "Converting response to ASCII");
            var returnMessage = Encoding.ASCII.GetString(result);
            Lannoto.Common.Tracing.Tracer.Info("Check Version returned String: [" + returnMessage + "]", this, "CheckVersion");
            var returnParams = returnMessage.Split('\n');
            // On "ERROR", every following line is logged as detail before the generic failure is
            // thrown.
            if (returnParams[0] == "ERROR")
            {
                Log(method, null, "An error occurred while performing the action");
                for (var i = 1; i < returnParams.Length; i++)
                {
                    Log(method, null, returnParams[i]);
                }
                throw new Exception("ALTERR_GUESTPROVIDER_004");
            }
            // Any other status, for example an empty reply, is treated as a version that could not
            // be read.
            if (returnParams[0] != "OK")
            {
                Log(method, null, "Could not retrieve version");
                throw new Exception("ALTERR_GUESTPROVIDER_006");
            }

            // Reached only when the first line is "OK". This case covers a reply with no version
            // line.
            if (returnParams.Length == 1 && string.Equals(returnParams[0], "OK", StringComparison.OrdinalIgnoreCase))
            {
                Lannoto.Common.Tracing.Tracer.Info("Check Version returned emtpy Version returnign a fake 1.0 version", this, "CheckVersion");
                return "1.0";
            }
            Log(method, null, "service version retrieved: {0}", returnParams[1]);
            return returnParams[1];
        }

        /// <summary>
        /// Copies the helper executable, its config and the requester and writer libraries from the
        /// guestvmwaretools folder under the application base directory into the service drop
        /// folder. It then asks the guest service to start a session. On success it returns the
        /// session drop folder from the second reply line; every other status throws.
        /// </summary>
        private string StartSession()
        {
            var method = MethodBase.GetCurrentMethod();
            Log(method, null, "Starting session on vm: {0}", vm.VirtualMachineName);
            
            Log(method, null, "Pushing file to guest: {0}", "VmTools.exe");
            // The files are pushed one at a time, and a failed push throws before the start
            // command is sent.
            guestOperations.PushFileToGuest(guestOperations.VirtualMachineMor, guestAuth, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"guestvmwaretools\VmTools.exe"), Path.Combine(serviceDropFolder, "VmTools.exe"));
            
            Log(method, null, "Pushing file to guest: {0}", "VmTools.exe.config");
            guestOperations.PushFileToGuest(guestOperations.VirtualMachineMor, guestAuth, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"guestvmwaretools\VmTools.exe.config"), Path.Combine(serviceDropFolder, "VmTools.exe.config"));
            Log(method, null, "Pushing file to guest: {0}", "VssGuestRequester.dll");
            guestOperations.PushFileToGuest(guestOperations.VirtualMachineMor, guestAuth, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"guestvmwaretools\VssGuestRequester.dll"), Path.Combine(serviceDropFolder, "VssGuestRequester.dll"));
            Log(method, null, "Pushing file to guest: {0}", "VssGuestWriter.dll");
            guestOperations.PushFileToGuest(guestOperations.VirtualMachineMor, guestAuth, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"guestvmwaretools\VssGuestWriter.dll"), Path.Combine(serviceDropFolder, "VssGuestWriter.dll"));

          
            Log(method, null, "executing start session command and converting result to ASCII");
            // The reply is read as ASCII and split on '\n'. The first element picks the branch
            // below.
            var returnParams = Encoding.ASCII.GetString(guestOperations.PerformGuestServiceOperation(serviceDropFolder, guestAuth, GuestServiceOperation.StartSession)).Split('\n');
            switch(returnParams[0])
            {
                case "OK":
                    Log(method, null, "Session was started");
                    Log(method, null, "Session drop folder: {0}", returnParams[1]);
                    return returnParams[1];
                // Both a failed start and a session that is already running report the same key,
                // ALTERR_GUESTPROVIDER_007; only the log line tells them apart.
                case "FAILED TO START":
                    Log(method, null, "Session failed to start");
                    throw new Exception("ALTERR_GUESTPROVIDER_007");
                case "ALREADY RUNNING":
                    Log(method, null, "A session was already in progress");
                    throw new Exception("ALTERR_GUESTPROVIDER_007");
                case "MISSING":
                    Log(method, null, "A file was missing: {0}",returnParams[1]);
                    // The second reply line, the file name, is appended after the "|^|" separator
                    // used between an error key and its detail.
                    throw new Exception("ALTERR_GUESTPROVIDER_009|^|" + returnParams[1]);
                case "UNVERIFIED":
                    Log(method, null, "A file was not verified successfully: {0}", returnParams[1]);
                    throw new Exception("ALTERR_GUESTPROVIDER_010|^|" + returnParams[1]);
                default:
                    Log(method, null, "An error occurred while performing the action");
                    for (var i = 1; i < returnParams.Length; i++)
                    {
                        Log(method, null, returnParams[i]);
                    }
                    throw new Exception("ALTERR_GUESTPROVIDER_004");
            }
        }

        /// <summary>
        /// Returns true when the guest closed the session and false when no session was running;
        /// any other status logs the detail lines and throws.
        /// </summary>
        private bool EndSession()
        {
            var method = MethodBase.GetCurrentMethod();
            Log(method, null, "Ending session");
            Log(method, null, "executing end session command and converting result to ASCII");
            var returnParams = Encoding.ASCII.GetString(guestOperations.PerformGuestServiceOperation(serviceDropFolder, guestAuth, GuestServiceOperation.EndSession)).Split('\n');
            if (returnParams[0] == "OK")
            {
                Log(method, null, "session closed successfully");
                return true;
            }
            if (returnParams[0] == "NOT RUNNING")
            {
                Log(method, null, "Session was not running");
                return false;
            }
            Log(method, null, "An error occurred while performing the action");
            for (var i = 1; i < returnParams.Length; i++)
            {
                Log(method, null, returnParams[i]);
            }
            throw new Exception("ALTERR_GUESTPROVIDER_004");
        }

        /// <summary>
        /// Sends a server time request over the guest operations connection and discards the value
        /// it returns.
        /// </summary>
        public void KeepAlive()
        {
            guestOperations.ServerTime();
        }

        /// <summary>
        /// Turns a VMware "not supported" reason into a resource key for the user-facing error. The
        /// three independent-disk reasons and ToolsNotInstalled all share key 008. Any reason
        /// without a case here comes back as the enum member's name.
        /// </summary>
        private string TranslatePrepareSnapshotMessage(NotSupportedReason notSupportedReason)
        {
            switch (notSupportedReason)
            {
                case NotSupportedReason.NotSupported:
                    return "ALTERR_VMWARE_VSSNOTSUPPORTED_001";
                case NotSupportedReason.VmNotTurnedOn:
                    return "ALTERR_VMWARE_VSSNOTSUPPORTED_010";
                case NotSupportedReason.NoTools:
                    return "ALTERR_VMWARE_VSSNOTSUPPORTED_002";
                case NotSupportedReason.ToolsNotRunning:
                    return "ALTERR_VMWARE_VSSNOTSUPPORTED_003";
                case NotSupportedReason.ToolsNotInstalled:
                case NotSupportedReason.HasIndependentDisks:
                case NotSupportedReason.HasIndependentPersistentDisks:
                case NotSupportedReason.HasIndependentNonPersistentDisks:
                    return "ALTERR_VMWARE_VSSNOTSUPPORTED_008";
                case NotSupportedReason.VmwareVssServicesDetectedOnHostToken:
                    return "ALTERR_VMWARE_VSSNOTSUPPORTED_004";
                default:
                    return notSupportedReason.ToString();
            }
        }

        /// <summary>
        /// Answers false until PerformShadowCopy has created a request sender; after that, the
        /// sender's own check decides.
        /// </summary>
        public bool IsHelperResponsive()
        {
            var method = MethodBase.GetCurrentMethod();
            if (requestSender != null)
            {
                var isActive = requestSender.IsHelperResponsive();
                Log(method, null, "Helper is responsive: " + isActive);
                return isActive;
            }
            Log(method, null, "Request sender is null");
            return false;
        }

        /// <summary>
        /// Tries up to three tiers in order: the guest helper VSS path, a VMware Tools quiesced
        /// snapshot, and a crash-consistent snapshot. A user request for crash consistency goes
        /// straight to the last tier. When tryAgentFirst is false, the method starts with VMware
        /// Tools. A failed tier sets the flag for the next one. The outcome is reported only
        /// through operationDetails, whose Result starts as Failed.
        /// </summary>
        public void PerformShadowCopy(bool tryAgentFirst, bool userSpecifiedCrashConsistent, out string logFilePath, out OperationDetails operationDetails)
        {
            // These flags track which cleanup steps the helper path has reached, so the catch
            // block undoes only those steps.
            var doCrashConsistent = false;
            var doVmToolsQuiesce = false;
            var needsWriterCleanup = false;
            var needsVmSnapshotCleanup = false;
            var needsVmSnapshotCommit = false;
            // Stays empty unless the helper path fails and GetLogFiles manages to zip the guest
            // logs.
            logFilePath = "";

            var xyz = MethodBase.GetCurrentMethod();
            operationDetails = new OperationDetails
            {
                BackupComponentsDocument = "",
                VmId = vm.VirtualMachineSystemId,
                Result = OperationResult.Failed
            };
            try
            {
                if (userSpecifiedCrashConsistent)
                {
                    operationDetails.LannotoError = null;
                    operationDetails.VmwareToolsError = null;
                    doCrashConsistent = true;
                }
                else if (tryAgentFirst)
                {
                    //start with the Lannoto Backup Guest Tools
                    Log(xyz, null, "Entered Perform Snapshot");
                    Log(xyz, null, "Starting session");
                    // StartSession must succeed before the RequestSender exists; if it throws, no
                    // cleanup flag has been set yet.
                    sessionDropFolder = StartSession();
                    requestSender = new RequestSender(sessionDropFolder, guestAuth, guestOperations,
                        LogProvider);

                    const int maxRetries = 5;
                    const int waitTime = 2000;//miliseconds

                    System.Threading.Thread.Sleep(2000); //wait since 1st request to helper can screw it up big time...
                    Log(xyz, null, "Waiting for EXE to start...");
                    // Checks the helper up to five times, two seconds apart. The loop ends at the
                    // first responsive check or after the fifth try, and writer registration
                    // follows in either case.
                    var activeRetries = maxRetries;
                    while (activeRetries-- > 0)
                    {
                        if (requestSender.IsHelperResponsive())
                            break;
                        else
                            Log(xyz, null, "Not active yet, retrying");
                        System.Threading.Thread.Sleep(waitTime);
                    }

                    Log(xyz, null, "Registering VM Backup Writer");
                    requestSender.RegisterLannotoWriter();
                    Log(xyz, null, "Registered.");
                    // Set only after registration returns, so the catch deregisters only a writer
                    // that was actually registered.
                    needsWriterCleanup = true;

                    #region VMware BACKUP
                    Log(xyz, null, "Trying to delete already existing VM Backup snapshot");
                    // Removes any snapshot left behind by an earlier backup before the new freeze.
                    vmwareBackupProvider.DeleteSnapshotIfPresent();
                    #endregion //VMware BACKUP

                    Log(xyz, null, "Sending shadow copy request");
                    // Any result other than Success abandons the helper path through the catch
                    // below, which falls back to VMware Tools.
                    var takeShadowResult = requestSender.TakeShadowCopy();
                    if (takeShadowResult != BaseResult.Success)
                    {
                        throw new Exception("ALTERR_VMWAREGUESTHELPER_001");
                    }
                    
                    try
                    {
                        try
                        {
                            Log(xyz, null, "Shadow copy frozen! - taking Vmware snapshot");

                            // The VMware snapshot is taken while the guest shadow copy holds the
                            // freeze; a false return counts as a failure.
                            if (!vmwareBackupProvider.VssFreezeSnapshot(tempFolder))
                            {
                                throw new Exception("ALTERR_VMWAREGUESTHELPER_103");
                            }

                            needsVmSnapshotCleanup = true;
                        }
                        catch (Exception vmwAex)
                        {
                            //Release freeze HIGHLY recommended on VM Snapshot Fail
                            Log(xyz, vmwAex, "Vmware snapshot failed");
                            // Wraps both a false return and any exception from the snapshot call,
                            // and keeps the original as the inner exception.
                            throw new Exception("ALTERR_VMWAREGUESTHELPER_102", vmwAex);
                        }
                    }
                    finally
                    {
                        //We will always call release freeze
                        Log(xyz, null, "Calling release freeze");
                        string WriterFailures;
                        // Runs whether or not the snapshot succeeded, so the guest writers are
                        // always thawed.
                        if (requestSender.ReleaseFreeze(out WriterFailures) != BaseResult.Success)
                        {
                            if (needsVmSnapshotCleanup)
                            {
                                // Thrown from the finally block, so it takes the place of any
                                // exception already in flight. The catch then releases the
                                // snapshot that was taken.
                                throw new Exception("ALTERR_VMWAREGUESTHELPER_002");
                            }
                            else
                            {
                                // With no snapshot taken, the snapshot exception still in flight
                                // carries the failure, and this release error is only logged.
                                Log(xyz, null, "Additional error when completing shadow copy.");
                            }
                        }
                        else if (needsVmSnapshotCleanup)
                        {
                            // Set before CompleteFreezeSnapshot, so a failure there still makes
                            // the catch send BackupComplete(false) to the guest.
                            needsVmSnapshotCommit = true;
                            Log(xyz, null, "Completing VMware VSS freeze snapshot");
                            vmwareBackupProvider.CompleteFreezeSnapshot();
                            // An empty or null failure string means every writer succeeded.
                            if (string.IsNullOrEmpty(WriterFailures))
                            {
                                operationDetails.Result = OperationResult.Success;
                                Log(xyz, null, "Shadow copy completed with no writer errors.");
                            }
                            else
                            {
                                operationDetails.Result = OperationResult.CompletedWithWriterErrors;
                                Log(xyz, null, "Shadow copy completed with writer errors: " + WriterFailures);
                                try
                                {
                                    var writerError = "ALTERR_VMWAREGUESTHELPER_500|^|";
                                    // The string is split on '|', and "WRITERERROR" markers and
                                    // empty pieces are dropped. For example,
                                    // "WRITERERROR|SqlServerWriter|" leaves only SqlServerWriter,
                                    // which gives ALTERR_VMWAREGUESTHELPER_500|^| followed by one
                                    // "Writer Name: SqlServerWriter" line.
                                    var failedWritersList = WriterFailures.Split('|');
                                    var filteredWriterList = new List<string>();
                                    foreach (var writer in failedWritersList)
                                        if (!writer.Equals("WRITERERROR", StringComparison.OrdinalIgnoreCase)
                                            && !string.IsNullOrEmpty(writer))
                                            filteredWriterList.Add(writer);

                                    foreach (var failedWriter in filteredWriterList)
                                        writerError += "\r\nWriter Name: " + failedWriter;

                                    operationDetails.LannotoError= new Exception(writerError);
                                }
                                catch (Exception ex)
                                {
                                    Log(xyz, ex, "Cannot Log failed writers!");
                                    operationDetails.LannotoError = new Exception("ALTERR_VMWAREGUESTHELPER_501");
                                }
                            }
                        }
                    }

                    // This step only logs the VSS metadata. Any failure here, including a call
                    // result other than Success, is logged and does not change the result.
                    try
                    {
                        Log(xyz, null, "Getting VSS details...");
                        string BCDAndWriterMetaData;
                        const string Separator = "||LANNOTO||";
                        var vssDetailResult = requestSender.GetVssDetails(out BCDAndWriterMetaData);
                        if (vssDetailResult != BaseResult.Success)
                        {
                            throw new Exception("ALTERR_VMWAREGUESTHELPER_003");
                        }

                        Log(xyz, null, "Checking BCD...");
                        // The payload splits at the first "||LANNOTO||": the backup components
                        // document comes before it and the writer metadata after it. Without the
                        // separator, IndexOf returns -1, Substring throws, and the catch below
                        // logs the error.
                        var bcd = BCDAndWriterMetaData.Substring(0, BCDAndWriterMetaData.IndexOf(Separator, StringComparison.Ordinal));
                        var writerMetaData = BCDAndWriterMetaData.Substring(BCDAndWriterMetaData.IndexOf(Separator, StringComparison.Ordinal) + Separator.Length);

                        LogProvider.StartRegion(LogProvider.GetTypeMethodLabel(GetType().Name, xyz.Name), "VSS METADATA REGION");
                        try
                        {
                            Log(xyz, null, string.Format("{0}: {1}", "BACKUP COMPONENTS DOC", bcd));
                            Log(xyz, null, string.Format("{0}: {1}", "WRITER METADATA", writerMetaData));
                        }
                        finally
                        {
                            LogProvider.EndRegion(LogProvider.GetTypeMethodLabel(GetType().Name, xyz.Name), "VSS METADATA REGION");
                        }
                    }
                    catch (Exception ex)
                    {
                        Log(xyz, ex, "Cannot Log VSS Metadata!");                        
                    }

                    // On this path the writer stays registered and the session stays open;
                    // BackupComplete later deregisters, quits and ends the session.
                    Log(xyz, null, "Exiting method with success = true, and result = " +
                                   operationDetails.Result.ToString());
                    //successful backup
                }
                else
                {
                    // With tryAgentFirst false and no crash-consistent request, the method goes
                    // straight to the VMware Tools quiesced attempt.
                    operationDetails.LannotoError = null;
                    doVmToolsQuiesce = true;
                }
            }
            catch (Exception ex)
            {
                Log(xyz, ex, "EXCEPTION DURING PERFORM SNAPSHOT CALL");
                // Any failure on the helper path falls back to VMware Tools after cleanup.
                doVmToolsQuiesce = true;

                // A freeze snapshot that was being completed is reported to the guest as a failed
                // backup before anything else is undone.
                if (needsVmSnapshotCommit)
                {
                    string errorInfo;
                    requestSender.BackupComplete(false, out errorInfo);
                }

                if (needsWriterCleanup)
                {
                    Log(xyz, null, "Deregistering writer");
                    requestSender.DeregisterLannotoWriter();
                    Log(xyz, null, "Done.");
                }

                // Runs after the writer is deregistered, and discards the VMware snapshot taken
                // during the freeze.
                if (needsVmSnapshotCleanup)
                {
                    //Release freeze HIGHLY recommended on VM Snapshot Fail
                    Log(xyz, null, "Deleting Vmware snapshot");
                    vmwareBackupProvider.ReleaseBackup(false);
                    Log(xyz, null, "Done.");
                }

                // Failures while quitting, collecting logs or ending the session are only logged,
                // so the fallback still runs.
                try
                {
                    Log(xyz, null, "Sending quit instruction...");
                    requestSender.Quit();
                    logFilePath = GetLogFiles();
                    Log(xyz, null, "Ending session...");
                    EndSession();
                }
                catch (Exception qex)
                {
                    Log(xyz, qex, "Failed to quit guest agent");
                }
                Log(xyz, null, "Setting Vellarel error.");
                // Replaces any writer error recorded earlier, so after a fallback LannotoError
                // always records why the agent path was abandoned.
                operationDetails.LannotoError = new Exception("ALTERR_VMWAREGUESTHELPER_005", ex);
            }

            if (doVmToolsQuiesce)
            {
                try
                {
                    bool snapshotQuiesced;
                    NotSupportedReason reason;
                    System.Collections.Generic.IEnumerable<string> documents;
                    List<KeyValuePair<string, bool>> writerStates;
                    List<KeyValuePair<string, string>> writerNames;
                    WritersPresent WP;
                    // The final true argument asks for a quiesced snapshot. The out values report
                    // the reason, the writers present, each writer's success by key, the names by
                    // key, and the VSS documents.
                    var prepResult = vmwareBackupProvider.PrepareBackup(tempFolder, out snapshotQuiesced, out reason, out WP, out writerStates, out writerNames, out documents, true);
                    if (prepResult)
                    {
                        if (snapshotQuiesced)
                        {
                            Log(xyz, null, "Prepared quiesced snapshot successfully");
                            operationDetails.Result = OperationResult.SucceededWithVmTools;
                            // Even a quiesced success is downgraded when WP is anything other than
                            // None.
                            if (WP != WritersPresent.None)
                                operationDetails.Result = OperationResult.CompletedWithVmToolsWriterErrors;   
                        }
                        else
                        {
                            //WE continue the Vmware workflow because of non Standard Writers but some failed.
                            Log(xyz, null, "Prepared quiesced snapshot successfully with writer errors");
                            // Failed writers come from writerStates entries whose value is false.
                            // Their names are looked up by key in writerNames, and a key with no
                            // name adds a "Writer Name:" line with no name.
                            if (writerStates.Any(f=>!f.Value))
                            {
                                var failedWriters = "";
                                foreach (var faultedWriter in writerStates.Where(f=>!f.Value))
                                {
                                    var writerName = writerNames.FirstOrDefault(pair => pair.Key == faultedWriter.Key).Value;
                                    failedWriters += "\r\nWriter Name: " + writerName;
                                }
                                operationDetails.VmwareToolsError = new Exception("ALTERR_VMWAREGUESTHELPER_600|^|" + failedWriters);  
                            }
                            else if(reason != NotSupportedReason.NotSupported)
                            {
                                operationDetails.VmwareToolsError = new Exception(TranslatePrepareSnapshotMessage(reason));   
                            }
                            else
                            {
                                operationDetails.VmwareToolsError = new Exception("ALTERR_VMWAREGUESTHELPER_601");   
                            }
                            // Any non-quiesced success gets this result, whichever warning was
                            // recorded above.
                            operationDetails.Result = OperationResult.CompletedButWithVmToolsWarnings;
                        }
                    }
                    else
                    {
                        // When quiescing fails without throwing, a crash-consistent snapshot is
                        // attempted as the last resort.
                        doCrashConsistent = true;
                        Log(xyz, null, string.Format("Fallback quiesced snapshot failed with reason = {0}", reason.ToString()));
                        // This error is kept even if the crash-consistent snapshot below succeeds.
                        operationDetails.VmwareToolsError = new Exception(TranslatePrepareSnapshotMessage(reason));
                    }

                    // VSS documents exist only for a quiesced snapshot, so nothing is logged
                    // otherwise.
                    if (snapshotQuiesced)
                    {
                        LogProvider.StartRegion(LogProvider.GetTypeMethodLabel(GetType().Name, xyz.Name), "VSS METADATA REGION");
                        try
                        {
                            foreach (var document in documents)
                            {
                                Log(xyz, null, "------------");
                                LogProvider?.Trace(this, xyz, "Logging VSS document: " + document);
                                Log(xyz, null, "------------");
                            }
                        }
                        finally
                        {
                            LogProvider.EndRegion(LogProvider.GetTypeMethodLabel(GetType().Name, xyz.Name), "VSS METADATA REGION");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception during the VMware Tools attempt also escalates to a
                    // crash-consistent snapshot.
                    doCrashConsistent = true;
                    operationDetails.VmwareToolsError = new Exception("ALTERR_VMWAREGUESTHELPER_006", ex);
                }
            }

            // Reached when the user asked for crash consistency or when the VMware Tools attempt
            // failed or threw.
            if (doCrashConsistent)
            {
                //CRASH CONSISTENT
                try
                {
                    bool snapshotQuiesced;
                    NotSupportedReason reason;
                    System.Collections.Generic.IEnumerable<string> documents;
                    List<KeyValuePair<string, bool>> writerStates;
                    List<KeyValuePair<string, string>> writerNames;
                    WritersPresent WP;

                    // The false argument asks for a snapshot without quiescing; only prepResult
                    // and reason are used here.
                    var prepResult = vmwareBackupProvider.PrepareBackup(tempFolder, out snapshotQuiesced, out reason, out WP, out writerStates, out writerNames, out documents, false);
                    if (prepResult)
                    {
                        Log(xyz, null, "Prepared non-quiesced snapshot successfully");
                        operationDetails.Result = OperationResult.CrashConsistent;
                    }
                    else
                    {
                        // The reason name becomes the inner exception's message for the wrapper
                        // below.
                        throw new Exception(reason.ToString());
                    }
                }
                catch (Exception ex)
                {
                    operationDetails.CrashConsistentException = new Exception("ALTERR_VMWAREGUESTHELPER_007", ex);
                    operationDetails.Result = OperationResult.CrashconsistentFailed;
                }
            }


        }

        /// <summary>
        /// Downloads the helper's logs from the session folder into the temp folder and zips
        /// main.log, requester.log and writer.log into guest.zip at the archive root. It returns
        /// the zip path, or an empty string on any failure.
        /// </summary>
        private string GetLogFiles()
        {
            var currentMethodBase = MethodBase.GetCurrentMethod();

            try
            {
                Log(currentMethodBase, null, "Getting log files...");
                guestOperations.RetrieveAgentLogFiles(sessionDropFolder, tempFolder, guestAuth);
                Log(currentMethodBase, null, "Done");

                var guestZip = Path.Combine(tempFolder, "guest.zip");

                var files = new[]
                {
                    Path.Combine(tempFolder, "main.log"),
                    Path.Combine(tempFolder, "requester.log"),
                    Path.Combine(tempFolder, "writer.log")
                };

                using (var zip = new Ionic.Zip.ZipFile(guestZip))
                {
                    // The false argument drops the folder structure, so all three files sit at the
                    // root of the archive.
                    zip.AddFiles(files, false, "");
                    zip.Save();
                }
                return guestZip;
            }
            catch (Exception ex)
            {
                Log(currentMethodBase, ex, "Cannot get log files");
                return "";
            }
        }

        /// <summary>
        /// Used after a successful helper-path PerformShadowCopy, because it relies on the
        /// RequestSender created there. It reports the backup outcome to the guest, then
        /// deregisters the writer, quits the helper, collects logs and ends the session. A failed
        /// report or failed writers set error but do not stop that cleanup.
        /// </summary>
        public void BackupComplete(bool backupSuccess, out string logFilePath, out Exception error)
        {
            error = null;
            logFilePath = "";
            var currentMethodBase = MethodBase.GetCurrentMethod();
            try
            {
                string WriterFailures;
                var backupCompleteResult = requestSender.BackupComplete(backupSuccess, out WriterFailures);

                if (backupCompleteResult != BaseResult.Success)
                {
                    error = new Exception("ALTERR_VMWAREGUESTHELPER_014");
                }
                else if (WriterFailures != "")
                {
                    Log(currentMethodBase, null, "Shadow copy completed with writer errors: " + WriterFailures);
                    var writerError = "ALTERR_VMWAREGUESTHELPER_114|^|";
                    try
                    {
                        var failedWritersList = WriterFailures.Split('|');
                        var filteredWriterList = new List<string>();
                        // Filters the string the same way as in PerformShadowCopy: "WRITERERROR"
                        // markers and empty pieces are dropped.
                        foreach (var writer in failedWritersList)
                            if (!writer.Equals("WRITERERROR", StringComparison.OrdinalIgnoreCase) 
                                && !string.IsNullOrEmpty(writer))
                                filteredWriterList.Add(writer);

                        foreach (var failedWriter in filteredWriterList)
                            writerError += "\r\nWriter Name: " + failedWriter;
                    }
                    catch (Exception ex)
                    {
                        Log(currentMethodBase, ex, "Cannot Log failed writers!");                        
                    }
                    error = new Exception(writerError);
                }
                
                
                // Runs after any reported error, so the guest session is closed even when the
                // backup result was bad.
                Log(currentMethodBase, null, "Deregistering writer");
                requestSender.DeregisterLannotoWriter();
                Log(currentMethodBase, null, "Sending quit instruction...");
                requestSender.Quit();
                logFilePath = GetLogFiles();
                Log(currentMethodBase, null, "Ending session...");
                EndSession();


            }
            catch(Exception ex)
            {
                // Replaces any earlier writer or result error. logFilePath keeps the zip path if
                // GetLogFiles had already finished.
                error = new Exception("ALTERR_VMWAREGUESTHELPER_014", ex);
                Log(currentMethodBase, error, "ERROR DURING BACKUP COMPLETION");
            }
        }

    }
}
