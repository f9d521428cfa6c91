/*
 * Applies manual retention or deletes a whole VM backup folder for each requested parameter,
 * choosing where the work runs from the type of backup location. Local and network folders are
 * processed in this process, except local locations connected to a host, which go to that host's
 * sub agent through a proxy. Server locations are handled through the backup server provider. Each
 * handled parameter appends one entry to retentionResults (null for a local delete or a failed
 * call) and adds bytes freed to spacesFreed under its host/location/VM key. After a folder is
 * deleted, config reset flags, archived job history and the VM summary are updated.
 */
using Lannoto.Agent;
using Lannoto.Agent.Interface.Data;
using Lannoto.Agent.Mappers;
using Lannoto.Base.IO;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers.Retention;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Exceptions;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Notifications;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.HostingProcess;
using Lannoto.HostingProcess.Mappers;
using Lannoto.SubAgent.Interface.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Lannoto.Agent.ServiceImplementation
{
    public partial class AgentService
    {
        #region Retention
        /// <summary>
        /// Applies the retention settings to the specified vm backup folders
        /// </summary>
        /// <param name="sessionToken">an agent token to assert a session with the hosting process</param>
        /// <param name="retentionParameters">The vm backup folders and the retention to apply to each of them</param>
        /// <param name="retentionResults">The retention results, one entry per retention parameter</param>
        /// <param name="spacesFreed">The space freed per host, vm and backup location</param>
        /// <returns>The outcome of the request</returns>
        public AgentServiceReturn PerformRetention(string sessionToken, List<RetentionParameters> retentionParameters, out List<RetentionResults> retentionResults, out Dictionary<HostVmBackupLocationIdentifier, long> spacesFreed)
        {
            // Declared once outside the loop and reassigned for each parameter; the before/after
            // sizes give the space freed.
            long sizeOfVmBackupFolderBeforeRetention, sizeOfVmBackupFolderAfterRetention;
            bool retentionHasRun;
            bool sizeMeasured;
            HostVmBackupLocationIdentifier hostVmBackupLocationIdentifier;
            // Created before the try so callers always receive collections. If an exception aborts
            // the loop, they hold only the entries from parameters already processed.
            retentionResults = new List<RetentionResults>();
            spacesFreed = new Dictionary<HostVmBackupLocationIdentifier, long>();
            try
            {
                //Verify the session token
                if (!this.VerifySessionToken(sessionToken))
                {
                    // A rejected token returns before any folder or database is touched.
                    return Response.Map(AgentServiceReturnResult.IndeterminatePleaseStartANewSessionAndReauthenticate, new Exception("ALTERR_AGENTSERVICE_339"), null, "");
                }

                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Starting Manual Retention");
                // A null list throws here and becomes UnexpectedExceptionOccurred. Without a Host,
                // HostId is taken from the first file in the folder with two extensions stripped:
                // a file "h1.a.b" gives "h1". Without a VirtualMachine, the system id is the
                // folder's last path segment.
                foreach (RetentionParameters currentRetentionParameter in retentionParameters)
                {
                    //This is needed to look up the 'spacesFreed'...
                    hostVmBackupLocationIdentifier = new HostVmBackupLocationIdentifier()
                    {
                        HostId =
                            currentRetentionParameter.Host == null
                                ?
                                Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(Paths.GetFileName(
                                    FolderSearch.GetFilePattern(
                                        currentRetentionParameter.VmBackupFolderPath,
                                        "*").FirstOrDefault(
                                            y =>
                                                Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(Paths.GetFileName(y))) !=
                                                null))))
                                :
                                currentRetentionParameter.Host.ID,
                        LocationId = currentRetentionParameter.BackupLocation.ID,
                        VirtualMachineSystemId =
                            currentRetentionParameter.VirtualMachine != null
                            ?
                            currentRetentionParameter.VirtualMachine.VirtualMachineSystemId
                            :
                            Path.GetFileName(currentRetentionParameter.VmBackupFolderPath)
                    };


                    // Logs whether this parameter is a whole-folder delete or a date-based
                    // retention.
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                        currentRetentionParameter.DeleteFolder
                        ? string.Format("Performing folder delete on {0}", hostVmBackupLocationIdentifier.VirtualMachineSystemId)
                        : string.Format("Performing manual retention delete on {0}", hostVmBackupLocationIdentifier.VirtualMachineSystemId));

                    logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                      string.Format("HostVmBackupLocationIdentifier.HostID: {0}", hostVmBackupLocationIdentifier.HostId));

                    logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                        string.Format("HostVmBackupLocationIdentifier.LocationId: {0}", hostVmBackupLocationIdentifier.LocationId));

                    logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                        string.Format("HostVmBackupLocationIdentifier.VirtualMachineSystemId: {0}", hostVmBackupLocationIdentifier.VirtualMachineSystemId));


                    //Where to perform retention and delete,  local, network or server
                    var spacesFreedForRetention = spacesFreed.Keys.FirstOrDefault(x => x.HostId == hostVmBackupLocationIdentifier.HostId && x.LocationId == hostVmBackupLocationIdentifier.LocationId && x.VirtualMachineSystemId == hostVmBackupLocationIdentifier.VirtualMachineSystemId);
                    // Reset for each parameter; only a successful whole-folder deletion sets it,
                    // and it gates the config reset-flag update further down. The lookup just
                    // above matches keys field by field. A non-null match means an earlier
                    // parameter already recorded space for the same host, location and VM, so this
                    // one adds to that entry.
                    retentionHasRun = false;
                    // Local and network locations both work on VmBackupFolderPath directly as a
                    // file system path.
                    if (currentRetentionParameter.BackupLocation is LocalBackupLocation || currentRetentionParameter.BackupLocation is NetworkBackupLocation)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                            string.Format("VmBackupFolderPath where to perform retention: {0}", currentRetentionParameter.VmBackupFolderPath));
                        #region Local or Network Backup location

                        //Should be Hosting process or a sub agent
                        bool shouldPerformRetentionOnSubAgent = false;

                        // Only local locations can be routed to a sub agent; network locations
                        // always run in this process.
                        if (currentRetentionParameter.BackupLocation is LocalBackupLocation)
                        {
                            var local = (LocalBackupLocation)currentRetentionParameter.BackupLocation;
                            // A local location with a connected host is a folder on that host, so
                            // the delete or retention must run there.
                            if (local.ConnectedToHost != null)
                            {
                                shouldPerformRetentionOnSubAgent = true;
                                logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Retention must be performed on the sub agent at {0}", local.ConnectedToHost.HostAddress));
                            }
                        }

                        if (!shouldPerformRetentionOnSubAgent)
                        {
                            //Need to perform retention on the hosting process
                            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retention must be performed on the agent");

                            //Get size before
                            sizeOfVmBackupFolderBeforeRetention = FolderOp.GetSize(currentRetentionParameter.VmBackupFolderPath, null);
                            // Size is measured before any change so the freed space can be
                            // computed as before minus after.
                            logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                                            string.Format("Size of folder before retention: {0}", sizeOfVmBackupFolderBeforeRetention));

                            // DeleteFolder removes everything and ignores DeleteOlderThan.
                            if (currentRetentionParameter.DeleteFolder)
                            {
                                //Delete the whole folder
                                FolderOp.Delete(currentRetentionParameter.VmBackupFolderPath, null);
                                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "The whole VM Backup Folder was deleted");
                                // After a delete the whole previous size counts as freed: a
                                // 500-byte folder frees 500.
                                sizeOfVmBackupFolderAfterRetention = 0;
                                // A null entry keeps retentionResults aligned one-to-one with
                                // retentionParameters; no result object is produced for a local
                                // delete.
                                retentionResults.Add(null);
                                // Marks the folder as gone so the reset-flag update below runs.
                                retentionHasRun = true;
                                sizeMeasured = true;
                            }
                            else
                            {
                                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Starting manual retention");
                                // The temporary working folder is disposed when the using block
                                // ends, after retention and the size check finish.
                                using (IDisposableTemporaryFolderProvider temporaryWorkingFolder = this.providerFactory.GetIDisposableTempFolderProvider(this.logProvider, string.Empty, string.Empty))
                                {
                                    // The retention provider works on the VM folder using the
                                    // backup data DB file name from the backup path provider.
                                    IRetentionProvider retentionProvider = this.providerFactory.GetIRetentionProvider(
                                        currentRetentionParameter.VmBackupFolderPath,
                                        temporaryWorkingFolder.FolderPath,
                                        this.providerFactory.BackupPathProvider.BackupDataDbFileName,
                                        this.logProvider);

                                    // Removes backup data older than DeleteOlderThan, and its
                                    // result becomes this parameter's entry.
                                    retentionResults.Add(retentionProvider.PerformRetention(currentRetentionParameter.DeleteOlderThan));

                                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Manual retention completed");

                                    //Get size after
                                    sizeOfVmBackupFolderAfterRetention = FolderOp.GetSize(currentRetentionParameter.VmBackupFolderPath, null);
                                    logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                                        string.Format("Size of folder after manual retention: {0}", sizeOfVmBackupFolderAfterRetention));

                                    // Both branches set this, which allows the size-based
                                    // accounting below.
                                    sizeMeasured = true;
                                }

                            }

                            if (sizeMeasured)
                            {
                                if (spacesFreedForRetention != null)
                                {
                                    logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                                    string.Format("HostVmBackupIdentifier already exists. Adding {0} to it", (sizeOfVmBackupFolderBeforeRetention - sizeOfVmBackupFolderAfterRetention)));

                                    // Freed space is before minus after; a folder going from 800
                                    // to 300 adds 500 to the existing entry.
                                    spacesFreed[spacesFreedForRetention] += (sizeOfVmBackupFolderBeforeRetention - sizeOfVmBackupFolderAfterRetention);
                                }
                                else
                                {
                                    logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                                    string.Format("HostVmBackupIdentifier does not exist. Setting it to {0}", (sizeOfVmBackupFolderBeforeRetention - sizeOfVmBackupFolderAfterRetention)));

                                    // The first amount recorded for this host/location/VM is
                                    // stored under the identifier built at the top of the loop.
                                    spacesFreed.Add(hostVmBackupLocationIdentifier, (sizeOfVmBackupFolderBeforeRetention - sizeOfVmBackupFolderAfterRetention));
                                }
                            }
                        }
                        else
                        {
                            //Use a sub agent
                            LocalBackupLocation local = (LocalBackupLocation)currentRetentionParameter.BackupLocation;

                            // The host the local folder is attached to; its address and token are
                            // used to reach its sub agent.
                            var subAgentHost = local.ConnectedToHost;
                            // These are assigned only inside the delegate. If the connection fails
                            // before the call runs, res stays null and blank entries are added below.
                            List<RetentionResults> subAgentRetentionResults = null;
                            Dictionary<HostVmBackupLocationIdentifier, long> subAgentSpacesFreed = null;
                            SubAgentServiceReturn res = null;

                            // Connection details for the sub agent, built from the host's address
                            // and authentication token.
                            SubAgent.Proxy.SubAgentServiceConnectionDetails connectionDetails = new SubAgent.Proxy.SubAgentServiceConnectionDetails()
                            {
                                ServerAddress = subAgentHost.HostAddress,
                                Password = subAgentHost.AuthenticationToken
                            };
                            // The proxy helper is used below to open the connection and run the
                            // retention call on the sub agent.
                            SubAgent.Proxy.ProxyHelper<SubAgent.Interface.ISubAgentService> ph = new SubAgent.Proxy.ProxyHelper<SubAgent.Interface.ISubAgentService>();
                            // The delegate runs with an open connection and uses the Long timeout,
                            // since deletes and retention on large folders can take a while.
                            ph.OpenConnection(connectionDetails,
                                delegate
                                {
                                    // Unlike the identifier code above, this call dereferences
                                    // Host and VirtualMachine, so both must be set for sub-agent
                                    // retention.
                                    SubAgent.Interface.Data.SubAgentServiceReturn subRes =
                                        ph.Service.PerformRetention(
                                        ph.SessionToken,
                                        currentRetentionParameter.Host.ID, //Host ID
                                        currentRetentionParameter.VirtualMachine.VirtualMachineSystemId,//VM System ID
                                        local.ID,//Location id
                                        local.VmBackupRootPath, //The root location to look under
                                        currentRetentionParameter.VmBackupFolderPath, //The actual path
                                        currentRetentionParameter.BackupFileName,//The data set being archived
                                        currentRetentionParameter.DeleteFolder,
                                        HostingProcessMapper.Map(currentRetentionParameter.DeleteOlderThan),
                                        out subAgentRetentionResults,
                                        out subAgentSpacesFreed);

                                    res = subRes;
                                },
                                null,
                                SubAgent.Proxy.SubAgentServiceClientManager.SubAgentServiceTimeoutType.Long);

                            // Results are used only when the call ran and reported Successful. A
                            // null res (connection failed) or any other result takes the
                            // blank-entry path.
                            if (res != null && res.ReturnResult == SubAgentServiceReturnResult.Successful)
                            {
                                // Only the first result returned by the sub agent is kept, so each
                                // parameter still adds exactly one entry.
                                retentionResults.Add(subAgentRetentionResults.FirstOrDefault());

                                if (spacesFreedForRetention != null)
                                {
                                    logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                                       string.Format("HostVmBackupIdentifier already exists - Adding {0} to it", subAgentSpacesFreed.Values.FirstOrDefault()));

                                    // Adds the first freed-space value reported by the sub agent
                                    // to the existing entry.
                                    spacesFreed[spacesFreedForRetention] += subAgentSpacesFreed.Values.FirstOrDefault();
                                }
                                else
                                {
                                    logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                                        string.Format("HostVmBackupIdentifier does not exist - Setting it to {0}", subAgentSpacesFreed.Values.FirstOrDefault()));

                                    // A new entry uses the key returned by the sub agent rather
                                    // than the locally built identifier, along with its first
                                    // value.
                                    spacesFreed.Add(subAgentSpacesFreed.Keys.FirstOrDefault(), subAgentSpacesFreed.Values.FirstOrDefault());

                                }
                            }
                            else
                            {
                                logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                                    "Retention call to the sub agent failed. Adding blank entries");

                                // A failed sub-agent call still adds a null result so positions in
                                // retentionResults stay aligned with the parameters.
                                retentionResults.Add(null);
                                if (spacesFreedForRetention != null)
                                {
                                    logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                                        "HostVmBackupIdentifier already exists - Adding 0 to it since this particular call failed");

                                    // Adding zero leaves the existing total unchanged and keeps
                                    // the code paths symmetrical.
                                    spacesFreed[spacesFreedForRetention] += 0;
                                }
                                else
                                {
                                    logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                                        "HostVmBackupIdentifier does not exist - Setting it to 0 since this particular call failed");

                                    // A zero entry means the caller still sees a key for this
                                    // host/location/VM even though nothing was freed.
                                    spacesFreed.Add(hostVmBackupLocationIdentifier, 0);
                                }
                            }


                            // Reset flags are updated only for a whole-folder delete confirmed by
                            // the sub agent; plain retention on a sub agent never sets
                            // retentionHasRun.
                            if (res != null && res.ReturnResult == SubAgentServiceReturnResult.Successful && currentRetentionParameter.DeleteFolder)
                            {
                                //When the folder is deleted the whole  folder is wiped
                                retentionHasRun = true;
                                logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                                    "The whole folder has been deleted on the sub agent");
                            }
                        }
                        #endregion
                    }
                    else if (currentRetentionParameter.BackupLocation is ServerBackupLocation)
                    {
                        #region Offsite Server Backup Location

                        // Server operations are addressed by host and VM, so a missing Host is
                        // thrown here. It is not caught inside this branch and aborts the whole
                        // request.
                        if (currentRetentionParameter.Host == null)
                        {
                            //This can't be null for offsite retention
                            throw new NullReferenceException("retentionParameter.Host");
                        }

                        // Logs the address of the offsite backup server that will perform the
                        // operation.
                        ServerBackupLocation offsiteBackupLocation = (ServerBackupLocation)currentRetentionParameter.BackupLocation;
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retention will be performed on the ServerBackupLocation at: {0}", offsiteBackupLocation.ServerAddress);
                        // Remembers the count so the catch can tell whether this parameter already
                        // added its result before the failure.
                        int retentionResultsCountBefore = retentionResults.Count;
                        try
                        {
                            //Get size before
                            sizeOfVmBackupFolderBeforeRetention =
                                this.providerFactory.BackupServerProvider.GetFolderSize(
                                    offsiteBackupLocation,
                                    currentRetentionParameter.Host,
                                    currentRetentionParameter.VirtualMachine);

                            logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                                string.Format("Size of folder before retention: {0}", sizeOfVmBackupFolderBeforeRetention));

                            if (currentRetentionParameter.DeleteFolder)
                            {
                                // A server delete returns a result object, unlike the local delete
                                // which records null.
                                retentionResults.Add(
                                    this.providerFactory.BackupServerProvider.DeleteFolder(
                                        offsiteBackupLocation,
                                        currentRetentionParameter.Host,
                                        currentRetentionParameter.VirtualMachine));

                                retentionHasRun = true;
                                // After a delete the whole previous size counts as freed.
                                sizeOfVmBackupFolderAfterRetention = 0;
                                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "The folder on the offsite backup server has been deleted");
                            }
                            else
                            {
                                // Server retention runs on the backup server against the VM folder
                                // path, removing data older than DeleteOlderThan.
                                retentionResults.Add(this.providerFactory.BackupServerProvider.PerformRetention(
                                        offsiteBackupLocation,
                                        currentRetentionParameter.Host, //where it the retention will be run
                                        currentRetentionParameter.VirtualMachine,
                                        currentRetentionParameter.VmBackupFolderPath, //where the archive chains are
                                        currentRetentionParameter.DeleteOlderThan)); //Delete stuff older than.

                                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Manual retention on the offsite backup server completed");
                                //Get size after
                                sizeOfVmBackupFolderAfterRetention =
                                    this.providerFactory.BackupServerProvider.GetFolderSize(
                                        offsiteBackupLocation,
                                        currentRetentionParameter.Host,
                                        currentRetentionParameter.VirtualMachine);

                                logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                                    string.Format("Size of folder after retention: {0}", sizeOfVmBackupFolderAfterRetention));
                            }

                            // Same accumulation rule as the local path: add to an existing key or
                            // create a new one.
                            if (spacesFreedForRetention != null)
                            {
                                logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                                    string.Format("HostVmBackupIdentifier already exists - Adding {0} to it",
                                        (sizeOfVmBackupFolderBeforeRetention - sizeOfVmBackupFolderAfterRetention)));

                                spacesFreed[spacesFreedForRetention] += (sizeOfVmBackupFolderBeforeRetention - sizeOfVmBackupFolderAfterRetention);
                            }
                            else
                            {
                                logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                                    string.Format("HostVmBackupIdentifier does not exist - Setting it to {0}",
                                        (sizeOfVmBackupFolderBeforeRetention - sizeOfVmBackupFolderAfterRetention)));

                                spacesFreed.Add(hostVmBackupLocationIdentifier, (sizeOfVmBackupFolderBeforeRetention - sizeOfVmBackupFolderAfterRetention));
                            }
                        }
                        catch (Exception ex)
                        {
                            // Server failures are logged and contained here, so later parameters
                            // still run.
                            logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                                currentRetentionParameter.DeleteFolder
                                ? "Delete folder call was unsuccessful"
                                : "Perform Retention call was unsuccessful",
                                ex);
                            // Adds a null only if nothing was added yet. If PerformRetention
                            // already added its result and only the size check afterwards threw,
                            // the count has moved and no second entry is added.
                            if (retentionResults.Count == retentionResultsCountBefore)
                            {
                                retentionResults.Add(null);
                            }
                            // Adds a zero entry only when no key exists yet; the ContainsKey check
                            // stops a duplicate Add, which would throw.
                            if (spacesFreedForRetention == null && !spacesFreed.ContainsKey(hostVmBackupLocationIdentifier))
                            {
                                spacesFreed.Add(hostVmBackupLocationIdentifier, 0);
                            }
                        }
                        #endregion
                    }
                    else
                    {
                        // Any other location type is logged and then rejected.
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                            string.Format("{0} is not supported", currentRetentionParameter.BackupLocation.LocationType));
                        // Not caught inside the loop: an unsupported location aborts the remaining
                        // parameters and the request returns UnexpectedExceptionOccurred.
                        throw new NotSupportedException();
                    }

                    //Check if we have deleted the core folder
                    //Is so we need to remove the tagging of the location manually as FileSync won't finish

                    try
                    {
                        // Stays null unless the config update below finds the VM; it decides
                        // whether the VM summary can be cleared.
                        var virtualMachine = (VirtualMachine)null;
                        // The config update needs a folder delete that actually ran, a ClusterId
                        // and a VirtualMachine to build the cluster VM key.
                        if (retentionHasRun && !string.IsNullOrEmpty(currentRetentionParameter.ClusterId) && currentRetentionParameter.VirtualMachine != null)
                        {
                            using (IConfigContext config = this.providerFactory.Config.DbContext)
                            using (IConfigUow uow = config.CreateUnitOfWork(false))
                            {
                                // Builds the cluster VM key from ClusterId and the VM's system id;
                                // it is used for both the reset-flag upsert and the VM lookup.
                                ClusterVmIdentifier cvi = new ClusterVmIdentifier()
                                {
                                    ClusterId = currentRetentionParameter.ClusterId,
                                    VirtualMachineSystemId = currentRetentionParameter.VirtualMachine.VirtualMachineSystemId
                                };

                                BackupLocation backupLocationToPersist = currentRetentionParameter.BackupLocation;

                                // Records a reset flag for this VM at this location, primary or
                                // secondary. Nothing is persisted until SaveChanges runs.
                                uow.ResetFlags.Upsert(cvi, backupLocationToPersist, currentRetentionParameter.IsPrimaryLocation, null, null, null, null, false);
                                // Persists the reset-flag upsert.
                                uow.SaveChanges();

                                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "ConfigDB has been updated");
                                // The VM record is loaded to get its database ID for the summary
                                // update.
                                virtualMachine = uow.VirtualMachines.GetByClusterVmIdentifier(cvi, false);
                            }
                        }

                        // Host is required here, but VirtualMachine is dereferenced without a
                        // check; a null VM throws and is only logged by the catch below. Jobs are
                        // marked as Backup for the primary location and CopyToOffsite otherwise.
                        // After a whole-folder delete the cutoff is DateTime.MaxValue, so every
                        // older job qualifies.
                        if (currentRetentionParameter.Host != null)
                        {
                            //Get the Host VM Location Identifier to be deleted
                            HostVmBackupLocationIdentifier identifier = new HostVmBackupLocationIdentifier
                            {
                                HostId = currentRetentionParameter.Host.ID,
                                VirtualMachineSystemId = currentRetentionParameter.VirtualMachine.VirtualMachineSystemId,
                                LocationId = currentRetentionParameter.BackupLocation.ID
                            };


                            //Mark Related Jobs as deleted
                            this.providerFactory.ArchivedJobProvider.MarkOlderJobsAsDeleted(
                                identifier,
                                currentRetentionParameter.IsPrimaryLocation ? Contracts.Data.Jobs.JobOperationType.Backup : Contracts.Data.Jobs.JobOperationType.CopyToOffsite,
                                (currentRetentionParameter.DeleteFolder ? DateTime.MaxValue : currentRetentionParameter.DeleteOlderThan),
                                true);

                            // The job history update runs after every handled parameter that has a
                            // Host, whether it was a delete or plain retention.
                            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "JobHistory DB has been updated");

                            // After a folder delete, the last backup information for the VM is
                            // cleared, but only if the config lookup found the VM.
                            if (currentRetentionParameter.DeleteFolder && virtualMachine != null)
                            {
                                //Delete the last known backup data in the backup summary
                                this.providerFactory.VirtualMachineSummaryProvider.DeleteLatestBackupData(virtualMachine.ID, currentRetentionParameter.IsPrimaryLocation, true);
                                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Last backup info has been deleted from VirtualMachineSummary");
                            }
                            else if (currentRetentionParameter.DeleteFolder && virtualMachine == null)
                            {
                                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Last backup info was not deleted because the VirtualMachine was not found in ConfigDB");
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Database update failures are logged only; the retention already done
                        // stands and the loop continues with the next parameter.
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                            string.Format("Could not update DBs for ClusterID: {0} and VmSysId: {1}", currentRetentionParameter.ClusterId, currentRetentionParameter.VirtualMachine != null ? currentRetentionParameter.VirtualMachine.VirtualMachineSystemId : null), e);
                    }
                }

                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Manual Retention Completed");

                // Successful is returned even when individual sub-agent or server calls failed;
                // those failures appear only as null results and zero freed space.
                return Response.Map(AgentServiceReturnResult.Successful, null, null, "");
            }
            catch (Exception e)
            {
                // Any exception not handled inside the loop ends the request here, and the out
                // collections keep the entries added so far.
                return Response.Map(AgentServiceReturnResult.UnexpectedExceptionOccurred, new Exception("ALTERR_AGENTSERVICE_159", e), null, "");
            }
        }
        #endregion
    }
}
