/*
 * Runs data retention for a backup job in one of three ways, chosen from the restore location:
 * local repository, cloud storage or a remote server. For local and cloud, Initialize builds one
 * cutoff date per virtual machine, keyed as lowercase "cluster|vm". Each cutoff is the VM's newest
 * version timestamp minus its policy days, and explicit overrides are applied on top.
 * LocalRetention then passes control to PerformLocalRetention or PerformCloudRetention. The remote
 * path starts a session and a retention job on the server, polls its state until it completes,
 * then ends the job and the session. The fields repo, cloudStorage, realmIds, cloudRealms and
 * cutoffDates are shared state filled in by the Initialize methods for the Perform methods to
 * read.
 */
using RenvaNor.Contracts.CloudStorage.Data;
using RenvaNor.Contracts.CloudStorage.Interfaces;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Data.SecondaryTargetParameters;
using Lannoto.Contracts.OffsiteServer.Service.Data.Connection;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses;
using Lannoto.Providers.Deduplication.Errors;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.Deduplication.Stores.RecordBased;
using Lannoto.Providers.OffsiteServer.Client.ClientProxies;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Jobs.OperationResults;
using Lannoto.Contracts.Data.Reset;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Base.Errors;
using Lannoto.Contracts.Data.Messages;

namespace Lannoto.Providers.ControllersV7.LocalControllers
{
    public partial class RetentionController : BaseRetentionController
    {
        /// <summary>
        /// Realm ids found in the local repository for this dedup service; set only on the local
        /// path.
        /// </summary>
        private Guid[] realmIds;
        /// <summary>
        /// Repository opened by InitializeLocal; it is left on the last realm selected in that
        /// method's loop.
        /// </summary>
        private RepositoryProvider repo;
        /// <summary>
        /// Realms and their VM identifiers reported by cloud storage; set only on the cloud path.
        /// </summary>
        private List<CloudRealmVirtualMachines> cloudRealms;
        /// <summary>
        /// Cloud provider created in InitializeCloud; it must be assigned before
        /// CheckBackupLocationIsAvailable, which calls through it.
        /// </summary>
        private ICloudStorageProvider cloudStorage;
        /// <summary>
        /// Final per-VM cutoff dates keyed by lowercase "cluster|vm". VMs with no policy and no
        /// override have no entry at all.
        /// </summary>
        private Dictionary<string, DateTime> cutoffDates;
        /// <summary>
        /// Used only to turn the server's JSON state payload into a
        /// RemoteSecondaryRetentionStateReturn while polling.
        /// </summary>
        private readonly JsonSerializer jsonSerializer = new JsonSerializer();

        /// <summary>
        /// Which storage the non-server path works against; Initialize picks Cloud only when the
        /// restore location is a CloudBackupLocation.
        /// </summary>
        private enum RetentionType
        {
            Local,
            Cloud
        }

        /// <summary>
        /// Forwards every argument unchanged to BaseRetentionController, which holds the job, the
        /// factories and the logging.
        /// </summary>
        public RetentionController(Contracts.Data.Jobs.Job job, IProviderFactory providerFactory, ILogProvider logProvider, bool remote, string remoteInvokerAddress = "") : base(job, providerFactory, logProvider, remote, remoteInvokerAddress)
        {
        }

        protected override void MainRetentionOperations()
        {
            // The method name is used as the tag for every log line written by this method.
            var procname = MethodBase.GetCurrentMethod().Name;
            Log(procname, "Main retention operations...");
            // Checked before any work starts, so an abort requested before this point stops the
            // job before it touches storage or the server.
            CheckControllerAbort();

            // Any location other than Server takes LocalRetention, which covers both the local and
            // the cloud path; Initialize decides between them later.
            if (RetentionV7Parameters.RestoreFromLocation.LocationType != LocationType.Server)
            {
                LocalRetention();
            }
            else
            {
                RemoteRetention();
            }
        }

        private Dictionary<string, DateTime> InitializeCloud()
        {
            var procname = MethodBase.GetCurrentMethod().Name;

            // The cast assumes Initialize has already seen a CloudBackupLocation; the credential's
            // password field carries the connection string.
            var backupLocation = (CloudBackupLocation) RetentionV7Parameters.RestoreFromLocation;
            var cloudAccountDetails = new CloudAccountDetails
            {
                ConnectionString = backupLocation.Credential.Password
            };
            cloudStorage = ProviderFactory.GetCloudStorageProvider(backupLocation);

            // Fails with a coded exception before any realm listing is attempted when the
            // connection test throws.
            CheckBackupLocationIsAvailable(cloudAccountDetails);

            cloudRealms = cloudStorage.GetAvailableRealms(cloudAccountDetails).RealmVirtualMachines;
            var latestVersions = new Dictionary<string, DateTime>();

            Log(procname,
                string.Format("computing latest version timestamps for {0} realm(s)", cloudRealms.Count));

            // The same cluster/VM pair can appear in several realms; the loop keeps only the
            // newest timestamp for each lowercased key.
            foreach (var vmid in cloudRealms.SelectMany(realmId => realmId.VirtualMachineIdentifiers))
            {
                // Both parts are lowercased so keys match the lowercased policy and override keys
                // built in Initialize.
                var dictKey = vmid.ClusterId.ToLowerInvariant() + "|" + vmid.VirtualMachineSystemId.ToLowerInvariant();
                DateTime value;
                if (latestVersions.TryGetValue(dictKey, out value))
                {
                    if (vmid.LatestVersionTimeStamp > value)
                    {
                        latestVersions[dictKey] = vmid.LatestVersionTimeStamp;
                    }
                }
                else
                {
                    latestVersions.Add(dictKey, vmid.LatestVersionTimeStamp);
                }
            }

            return latestVersions;
        }

        private Dictionary<string, DateTime> InitializeLocal()
        {
            var procname = MethodBase.GetCurrentMethod().Name;
            repo = new RepositoryProvider(RetentionV7Parameters.RestoreFromLocation, ConfigurationProvider,
                TemporaryFolderProvider.FolderPath, Logger, RetentionV7Parameters.RootFolderName);
            try
            {
                // A ResetException means the repository could not be opened; only the
                // missing-realm-db reason is tolerated.
                repo.Open(FileMode.Open);
            }
            catch (ResetException rex)
            {
                Log(procname, "An error occurred while opening repository", rex);
                if (rex.Detail.Reason == ResetBackupReason.RealmDbMissing)
                {
                    Log(procname, "reason was a missing realm db. retention is successful");
                    // Null tells Initialize to stop early; cutoffDates is then not assigned, and
                    // LocalRetention reads its null value as a successful run.
                    return null;
                }
                throw;
            }

            Log(procname, "Finding involved realms: LocalAndLocalOffsite, DedupService ID = " + DedupServiceDetails.Id);

            // Only realms in the Local backup partition that belong to this dedup service are
            // considered.
            realmIds =
                repo.GetAllRealms(RepositoryProvider.BackupPartitionType.Local, DedupServiceDetails.Id)
                    .Select(x => x.RealmId)
                    .ToArray();

            foreach (var realmId in realmIds)
                Log(procname, "Realm ID: " + realmId);

            var latestVersions = new Dictionary<string, DateTime>();

            Log(procname, string.Format("computing latest version timestamps for {0} realm(s)", realmIds.Length));
            foreach (var realmId in realmIds)
            {
                // Each realm must be selected and pass its health check before its tracking file
                // is read; a failed check ends the whole initialization.
                repo.SelectRealm(realmId, FileMode.Open);
                repo.CheckRealmHealth();

                // The tracking file stays locked only while its records are read; the using block
                // releases the lock before the next realm is selected.
                using (
                    var locker = repo.LockAndOpenTrackingFile(FileMode.Open, FileAccess.ReadWrite))
                {
                    var allDbRecords = locker.ReadAll();

                    // Only VM upsert records, full or timestamp-only, carry the cluster/VM
                    // timestamp payload used here.
                    var records =
                        allDbRecords.Where(
                            x =>
                                x.Category == Record.Categories.VmUpsert ||
                                x.Category == Record.Categories.VmUpsertTimestampOnly);

                    foreach (var record in records)
                    {
                        var payload = record.Payload as VmIdTimestampPayload;
                        var dictKey = payload.ClusterId.ToLowerInvariant() + "|" + payload.VmId.ToLowerInvariant();
                        DateTime value;
                        // As on the cloud path, the newest timestamp wins across records and
                        // realms. For example, records at T and at T plus 2 days for one VM leave
                        // T plus 2 days.
                        if (latestVersions.TryGetValue(dictKey, out value))
                        {
                            if (payload.Timestamp > value)
                            {
                                latestVersions[dictKey] = payload.Timestamp;
                            }
                        }
                        else
                        {
                            latestVersions.Add(dictKey, payload.Timestamp);
                        }
                    }
                }
            }

            return latestVersions;
        }

        /// <summary>
        /// Fixes the retention type, normalizes and checks the parameters, and gathers the latest
        /// versions. It then fills cutoffDates from policies, applies overrides and drops VMs that
        /// have no cutoff.
        /// </summary>
        private RetentionType Initialize()
        {
            var procname = MethodBase.GetCurrentMethod().Name;

            // Any other location type, such as a plain local location, takes the Local path.
            var mode = RetentionV7Parameters.RestoreFromLocation is CloudBackupLocation
                ? RetentionType.Cloud
                : RetentionType.Local;

            //sanity
            RetentionV7Parameters.CutoffOverrides = RetentionV7Parameters.CutoffOverrides ?? new RetentionParameters[0];
            // Null collections become empty ones, so the loops below never need null checks.
            RetentionV7Parameters.RetentionPolicies = RetentionV7Parameters.RetentionPolicies ??
                                                      new Dictionary<string, int>();

            // Policy keys are rebuilt lowercased and trimmed so they match the lowercase keys
            // built from timestamps and overrides. Two keys differing only in case or spacing make
            // ToDictionary throw.
            RetentionV7Parameters.RetentionPolicies = RetentionV7Parameters.RetentionPolicies.ToDictionary(
                policy => policy.Key.ToLowerInvariant().Trim(),
                policy => policy.Value);

            // Clears state from any earlier call, so a failed step cannot leave a stale repository
            // or provider behind.
            repo = null;
            cloudStorage = null;
            realmIds = null;
            cloudRealms = null;

            if (DedupServiceDetails == null)
            {
                throw new ArgumentNullException("dedup service was null");
            }

            //check overrides for deleted folders
            //and delete relevant policies
            Log(procname, "Processing delete all overrides and verifying parameters");
            // Every override must name both a cluster and a VM. Only cutoff-date overrides must
            // carry a UTC date; delete-folder overrides skip that check.
            foreach (var overrideEntry in RetentionV7Parameters.CutoffOverrides)
            {
                if (overrideEntry.ClusterId == null)
                {
                    throw new ArgumentException("found vm without a cluster id in overrides");
                }
                if (overrideEntry.VirtualMachine.VirtualMachineSystemId == null)
                {
                    throw new ArgumentException("found vm without a vm id in overrides");
                }
                if (!overrideEntry.DeleteFolder)
                {
                    if (overrideEntry.DeleteOlderThan.Kind != DateTimeKind.Utc)
                    {
                        throw new ArgumentException(string.Format("cutoff date for vm is not utc: {0}|{1}",
                            overrideEntry.ClusterId, overrideEntry.VirtualMachine.VirtualMachineSystemId));
                    }
                }
                else
                {
                    // A delete-folder override forces the VM's policy to -1 days, adding the
                    // policy if it was absent or replacing whatever value it had.
                    var dictKey = string.Format("{0}|{1}", overrideEntry.ClusterId,
                        overrideEntry.VirtualMachine.VirtualMachineSystemId).ToLowerInvariant();
                    Log(procname, string.Format("{0} - will be removed completely", dictKey));
                    if (RetentionV7Parameters.RetentionPolicies.ContainsKey(dictKey))
                    {
                        RetentionV7Parameters.RetentionPolicies[dictKey] = -1;
                    }
                    else
                    {
                        RetentionV7Parameters.RetentionPolicies.Add(dictKey, -1);
                    }
                }
            }

            //disallow negative values
            if (RetentionV7Parameters.RetentionPolicies.Any(x => x.Value < -1))
            {
                // -1 is the only negative value allowed, and it is reserved for delete-folder
                // overrides; -2 or lower is rejected as bad input.
                throw new ArgumentException("a retention policy with a negative number of days was detected");
            }

            Dictionary<string, DateTime> latestVersions;

            if (mode == RetentionType.Cloud)
            {
                // The cloud path lists its realms first and logs the policies afterwards, while
                // the local path logs before opening the repository.
                latestVersions = InitializeCloud();
                Log(procname, "retention policies for this retention controller");
                foreach (var policy in RetentionV7Parameters.RetentionPolicies)
                    Log(procname, string.Format("{0} - {1} days", policy.Key, policy.Value.ToString(CultureInfo.InvariantCulture)));
            }
            else
            {
                Log(procname, "retention policies for this retention controller");
                foreach (var policy in RetentionV7Parameters.RetentionPolicies)
                    Log(procname, string.Format("{0} - {1} days", policy.Key, policy.Value.ToString(CultureInfo.InvariantCulture)));

                latestVersions = InitializeLocal();
                // A null result means the realm database was missing; the method returns without
                // computing any cutoff dates.
                if (latestVersions == null)
                {
                    return RetentionType.Local;
                }
            }

            Log(procname, "latest versions for this backup location");
            foreach (var lv in latestVersions)
                Log(procname, string.Format("{0} - {1} - {2}", lv.Key, lv.Value.ToString(CultureInfo.InvariantCulture), lv.Value.Ticks));

            Log(procname, "computing cutoff dates");
            cutoffDates = new Dictionary<string, DateTime>();
            foreach (var lv in latestVersions)
            {
                int days;
                // cutoff = latest version minus policy days. With latest version T, 30 days gives
                // T minus 30 days, 0 days gives T itself, and -1 (delete folder) gives T plus 1
                // day.
                if (RetentionV7Parameters.RetentionPolicies.TryGetValue(lv.Key, out days))
                    cutoffDates.Add(lv.Key, lv.Value.AddDays(-days));
                else
                {
                    Log(procname, string.Format("Could not find retention policy for {0}", lv.Key));
                    // A VM with no policy gets a UTC DateTime.MinValue marker; it is removed at
                    // the end unless an override replaces it first.
                    cutoffDates.Add(lv.Key, DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc));
                }
            }

            Log(procname, "cutoff dates for this retention controller");
            foreach (var cd in cutoffDates)
                Log(procname, string.Format("{0} - {1} - {2}", cd.Key, cd.Value.ToString(CultureInfo.InvariantCulture), cd.Value.Ticks));

            Log(procname, "processing raw cutoff date overrides");
            // Overrides run after policies, so an explicit cutoff date always wins. It is added
            // even for a VM that has no latest-version entry.
            foreach (var ov in RetentionV7Parameters.CutoffOverrides)
            {
                var dictKey = string.Format("{0}|{1}", ov.ClusterId, ov.VirtualMachine.VirtualMachineSystemId)
                    .ToLowerInvariant();
                if (!ov.DeleteFolder)
                {
                    Log(procname, string.Format("overriding {0} with cutoff date {1} - {2}", dictKey,
                        ov.DeleteOlderThan.ToString(CultureInfo.InvariantCulture), ov.DeleteOlderThan.Ticks));
                    // Delete-folder overrides are skipped here because their -1 policy already
                    // produced the cutoff above.
                    if (cutoffDates.ContainsKey(dictKey))
                    {
                        cutoffDates[dictKey] = ov.DeleteOlderThan;
                    }
                    else
                    {
                        cutoffDates.Add(dictKey, ov.DeleteOlderThan);
                    }
                }
            }

            Log(procname, "final cutoff dates for this retention controller");
            foreach (var cd in cutoffDates)
                Log(procname, string.Format("{0} - {1} - {2}", cd.Key, cd.Value.ToString(CultureInfo.InvariantCulture), cd.Value.Ticks));

            Log(procname, "removing DateTime.Min cutoff dates");
            // DateTime equality compares ticks only and ignores Kind, so any cutoff equal to
            // MinValue is removed, including one that came from an override.
            var toBeRemoved =
                cutoffDates.Where(x => x.Value == DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc)).Select(x => x.Key).ToArray();
            foreach (var tbr in toBeRemoved)
            {
                Log(procname, string.Format("Removing {0}", tbr));
                cutoffDates.Remove(tbr);
            }

            return mode;
        }

        /// <summary>
        ///     Set the operation status for the job
        /// </summary>
        /// <param name="waiting">Retention instructed to pause</param>
        private void SetRunningStatus(bool waiting)
        {
            // Update the current operation progress
            try
            {
                // RETENTIONWAITING is reported when waiting is true, RUNNING otherwise.
                ProgressObject.CurrentSubOperationCode = waiting ? "RETENTIONWAITING" : "RUNNING";
                // Failures to publish progress are swallowed so a status update cannot fail the
                // retention run.
                SetProgressObject(ProgressObject);
            }
            catch
            {
            }
        }

        private void LocalRetention()
        {
            var procname = MethodBase.GetCurrentMethod().Name;
            var success = false;

            try
            {
                Log(procname, "Starting to process file list...");

                // The progress shows a marquee with no total while initialization runs, because
                // the amount of work is not yet known.
                ProgressObject.CurrentOperationCode = "RETAIN";
                ProgressObject.CurrentSubOperationCode = "PREPARING";
                ProgressObject.Total = 0;
                ProgressObject.ShowMarquee = true;
                SetProgressObject(ProgressObject);

                var retentionType = Initialize();
                // Set only when Initialize returned early for a missing realm database, which
                // counts as a successful retention.
                if (cutoffDates == null)
                {
                    success = true;
                    return;
                }

                long totalReclaimed;
                switch (retentionType)
                {
                    case RetentionType.Local:
                        totalReclaimed = PerformLocalRetention();
                        break;
                    case RetentionType.Cloud:
                        totalReclaimed = PerformCloudRetention();
                        break;
                    // Unreachable with the two enum values, but any new RetentionType must get a
                    // case here.
                    default:
                        throw new Exception("invalid retention type");
                }

                Log(procname,
                    "All realms complete. Total space reclaimed in raw data files: " +
                    totalReclaimed.ToString(CultureInfo.InvariantCulture));
                success = true;
            }
            finally
            {
                // Exceptions still propagate after the failure is logged; the flag only controls
                // which outcome is logged.
                if (!success)
                    Log(procname, "Retention Failure");
                else
                    Log(procname, "Retention Success");
            }
        }

        private void SetAffectedVMs(IDataVerificationProvider verProvider, Guid realmId, string selectedRealmPath)
        {
            var procname = MethodBase.GetCurrentMethod().Name;
            try
            {
                // This exception is caught by the method's own catch and logged as a warning, like
                // any other failure, so callers never see it.
                if (verProvider == null)
                    throw new ArgumentNullException("verProvider");

                // Realms with affected VMs are added to dataVerificationResults; realms with none
                // only produce a log line.
                IList<AffectedVm> affectedVms = verProvider.GetAffectedVms(selectedRealmPath);
                if (affectedVms == null || affectedVms.Count == 0)
                {
                    Log(procname, string.Format("Realm: {0} has no affected VMs ", realmId));
                }
                else
                {
                    Log(procname, string.Format("Realm: {0} has {1} affected VMs ", realmId, affectedVms.Count));
                    DataVerificationRealmResult result = new DataVerificationRealmResult(realmId.ToString(),
                        affectedVms.ToList());
                    dataVerificationResults.AffectedRealms.Add(result);
                }
            }
            catch (Exception e)
            {
                // Failure for one realm is logged and not rethrown, so the caller's work is not
                // interrupted.
                Logger.TraceWarning(this, MethodBase.GetCurrentMethod(),
                    string.Format("Unable to set affected VMs for realm {0}: ", realmId), e);
            }
        }

        private void CheckBackupLocationIsAvailable(CloudAccountDetails cloudAccountDetails)
        {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Checking if azure connection is available.");
            try
            {
                cloudStorage.TestConnection(cloudAccountDetails);
            }
            catch (NotImplementedException notImplementedExc)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Cloud connection test not implemented: ",
                    notImplementedExc);
                throw new Exception("ALTERR_RETENTIONCONTROLLER_005");
            }
            catch (Exception testConnectionExc)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Cloud connection test failed: ", testConnectionExc);
                // Any other connection failure maps to code 006 and keeps the original exception
                // as the inner one.
                throw new Exception("ALTERR_RETENTIONCONTROLLER_006", testConnectionExc);
            }

            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Cloud connection test is success");
        }

        private void RemoteRetention()
        {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Initialising Remote Secondary Target Provider");
            // This path never runs Initialize, so the policies and overrides below are sent to the
            // server as received and are not normalized here.
            var backupLocation = (ServerBackupLocation)RetentionV7Parameters.RestoreFromLocation;

            // Create the job details
            var jobDetails = new JobDetails
            {
                Id = Job.ID,
                JobType = Job.JobType,
                VmName = Job.VmName,
                VmSystemId = Job.VirtualMachineSystemId,
                ClusterId = Job.ClusterId,
                HostId = Job.HostId,
                HostType = Job.HostType,
                HostName = Job.HostName,
                HostLabel = Job.HostLabel,
                DedupServiceAuthenticationToken = RetentionV7Parameters.DedupServiceAuthenticationToken,
                SecondaryTargetParameters = new SecondaryTargetRetentionParameters
                {
                    CutoffOverrides = RetentionV7Parameters.CutoffOverrides,
                    RetentionPolicies = RetentionV7Parameters.RetentionPolicies,
                    RetentionType = RetentionV7Parameters.RetentionType
                }
            };

            // Create the session details
            var sessionDetails = new SessionDetails(SessionType.SecondaryRetention, backupLocation.Credential.Username,
                backupLocation.Credential.Password);

            // Create the connection details
            var connectionDetails = new ControlConnectionDetails
            {
                ServerAddress = backupLocation.ServerAddress,
                ServerPort = backupLocation.ControlPort,
                UserName = backupLocation.Credential.Username,
                Password = backupLocation.Credential.Password,
                BaseUrl = "api",
                PasswordHash = "",
                UseHttps = false
            };

            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Preparing to connect to server");
            // One proxy serves the session, job and instruction calls that follow.
            var serverProxy = new Proxy(Logger);

            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Starting session...");
            var startSessionResponse = serverProxy.Sessions.StartSession(connectionDetails, sessionDetails);
            // An error response throws here, before any session id exists to clean up.
            startSessionResponse.ThrowIfError(Logger);
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Session started");


            // Check if protocol versions match
            if (!startSessionResponse.ProtocolVersion.Equals(ControlConnectionDetails.ProtocolVersion, StringComparison.OrdinalIgnoreCase))
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(),
                    String.Format("Client protocol version is {0} which does not match with server version {1}",
                        ControlConnectionDetails.ProtocolVersion, startSessionResponse.ProtocolVersion));
                throw new Exception("ALTERR_RETENTIONCONTROLLER_004" + "|^|" +
                                    ControlConnectionDetails.ProtocolVersion + "|^|" +
                                    startSessionResponse.ProtocolVersion);
            }

            var sessionId = startSessionResponse.SessionId;
            try
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Session ID = " + sessionId);

                // The token from StartSession has to be attached before StartJob and the later
                // calls.
                connectionDetails.SetAuthentictedDetails(startSessionResponse.Jwt);

                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Starting job...");
                var serverResponse = serverProxy.JobsProxy.StartJob(connectionDetails, jobDetails, sessionId, true);
                serverResponse.ThrowIfError(Logger);

                // Only one exclusive retention may run on the server; this throw skips the EndJob
                // block below, but the outer finally still ends the session.
                if (serverResponse.ExclusiveOperationRunning)
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(),
                        "Server retention already running. Fail remote retention");
                    throw new Exception("ALTERR_RETENTIONCONTROLLER_001");
                }

                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Job started");

                var retryAttempts = 0;
                try
                {
                    // The loop ends only through return: on completion, or after three failed
                    // polls in a row. Either way the EndJob block runs next.
                    while (true)
                    {
                        try
                        {
                            var instructionResponse = serverProxy.JobsProxy.SendInstruction(connectionDetails,
                                new Instruction(InstructionType.GetStateReturn, null), sessionId, false);
                            instructionResponse.ThrowIfError(Logger);

                            var status =
                                jsonSerializer.Deserialize<RemoteSecondaryRetentionStateReturn>(
                                    instructionResponse.InstructionResponseJsonPayload);
                            // Reset after every good poll, so only consecutive failures count
                            // toward the limit of three.
                            retryAttempts = 0;

                            if (status.Completed == false)
                            {
                                if (status.Progress != null)
                                {
                                    SetProgressObject(status.Progress);
                                }

                                // Polls every 10 seconds while the job is still running and
                                // forwards the server's progress when it has any.
                                Thread.Sleep(10000);
                                continue;
                            }

                            Log(MethodBase.GetCurrentMethod().Name, "Remote retention completed");
                            return;
                        }
                        catch (Exception ex)
                        {
                            Log(MethodBase.GetCurrentMethod().Name, "Could not retrieve progress - Attempt " + ++retryAttempts, ex);
                            if (retryAttempts >= 3)
                            {
                                Log(MethodBase.GetCurrentMethod().Name, "Max failed progress attempts reached");
                                // Giving up on polling does not throw; the result from EndJob
                                // decides success or failure.
                                return;
                            }
                            // Waits 30 seconds after a failed poll before the next attempt, for
                            // example 30 then 30 again before the third and final try.
                            Thread.Sleep(30000);
                        }
                    }
                }
                finally
                {
                    BaseOperationResult serverBaseOperationResult = null;
                    try
                    {
                        var endJobResponse = serverProxy.JobsProxy.EndJob(connectionDetails, sessionId, false);
                        endJobResponse.ThrowIfError(Logger);

                        serverBaseOperationResult = endJobResponse.Result;

                        // A null result throws while serverBaseOperationResult is still null, so
                        // the catch below turns it into a warning and not a failure.
                        if (serverBaseOperationResult == null)
                        {
                            Log(MethodBase.GetCurrentMethod().Name, "Server Operation Result is NULL");
                            throw new NullReferenceException("serverBaseOperationResult");
                        }

                        if (serverBaseOperationResult.JobResult != BaseResult.Success)
                        {
                            Log(MethodBase.GetCurrentMethod().Name, "EndJob instruction could not be sent to server");
                            throw new Exception("ALTERR_RETENTIONCONTROLLER_002");
                        }

                        // The cast assumes the server returns a RetentionOperationResult; a
                        // different type throws with the result set, so the catch rethrows it.
                        ArchivedClusterVmIdentifiers = ((RetentionOperationResult)serverBaseOperationResult).ArchivedClusterVmIdentifiers;
                    }
                    catch (Exception cleanupException)
                    {

                        // A null result means EndJob failed or returned nothing usable; the job
                        // only gets a warning icon and a warning message.
                        if (serverBaseOperationResult == null)
                        {
                            Log(MethodBase.GetCurrentMethod().Name,
                                "EndJob instruction could not be sent to server",
                                cleanupException);

                            WarningIcon = true;

                            AddErrorMessage(ErrorMessageHandler.BuildFromException(DateTime.Now,
                                new Exception("ALTERR_RETENTIONCONTROLLER_003"), Job.ID,
                                ErrorMessageOperationType.Backup, ErrorMessageSeverity.Warning));
                        }
                        else
                        {
                            // The server answered but reported a non-success result, or the result
                            // could not be used, so the whole operation fails.
                            Log(MethodBase.GetCurrentMethod().Name, "Error encountered on the server - Fail operation.",
                                cleanupException);
                            throw;
                        }
                    }
                }
            }
            finally
            {
                // The session is always ended once it has been opened and its version checked,
                // even when the job failed; a close error is only logged.
                try
                {
                    serverProxy.Sessions.EndSession(connectionDetails, sessionId).ThrowIfError(Logger);
                }
                catch (Exception ex)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Session could not be closed", ex);
                }
            }
        }
    }
}
