/*
 * Exposes three JWT-guarded REST instruction endpoints of the agent worker that turn request
 * payloads into agent-service work: queueing a virtual machine restore job, aborting a job by its
 * identifier, and running a retention (free space) job immediately. Each endpoint checks input
 * fields in a fixed order and maps the first missing one to its own ALTERR code. It then calls
 * agentService and reports the outcome through ResponseMapper on a response object rather than by
 * throwing. The restore path first resolves the VM and its backup version through
 * GetVirtualMachines and GetVirtualMachineRestoreableVersions, then looks up hosts and the backup
 * location before building the job. The restore and free space paths both rewrite the backup
 * location's folder path from the request according to the location's concrete type, and both
 * parse version or cutoff text with the same fixed format and convert it to UTC.
 */
using Lannoto.Contracts.Data.Rest;
using Lannoto.Contracts.Data.Rest.Responses;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Dto.Rest;
using Lannoto.Contracts.Mappers;
using Lannoto.Contracts.Mappers.BackupData;
using Lannoto.Contracts.Mappers.Rest;
using Lannoto.Services.Agent.Worker.Attributes;
using Lannoto.Services.Agent.Interface;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Authentication;
using Lannoto.Common.Tracing;
using System.Web.Http;
using Host = Lannoto.Vmb.SharedContracts.Data.Config.Host;
using BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation;

namespace Lannoto.Services.Agent.Worker.Controllers
{
    // REST API BaseController
    public partial class RestController : BaseController
    {
        // ------- Instructions -------

        // Perform Restore Job with specified parameters
        [Route("instructions/perform-restore/{sessionToken}")]
        [HttpPost]
        [JsonWebToken(true)]
        public SimpleResponse RestoreVirtualMachine(string sessionToken, [FromBody] RestoreOperationData restoreOperationData)
        {
            // Every exit path fills and returns this single response; failures are recorded on it
            // through MapFail instead of being thrown to the caller.
            var simpleResponse = new SimpleResponse();
            try
            {
                // Set only when AddJob succeeds; a false value at the end routes to the generic
                // ALTERR_REST_046 failure.
                var result = false;
                // Replaced by the fully populated job once the host and location lookups succeed;
                // its ID reaches the client only when result is true.
                var job = new Vmb.SharedContracts.Data.Jobs.Job();
                // Required fields are checked in a fixed order, and the first empty or null one
                // decides the error code, 109 through 114; a null payload itself throws here and
                // ends in the ALTERR_REST_047 handler.
                if (string.IsNullOrEmpty(restoreOperationData.OriginalVirtualMachineName))
                {
                    ResponseMapper.MapFail(simpleResponse, "ALTERR_REST_109", null);
                    return simpleResponse;
                }
                if (string.IsNullOrEmpty(restoreOperationData.RestoredVirtualMachineName))
                {
                    ResponseMapper.MapFail(simpleResponse, "ALTERR_REST_110", null);
                    return simpleResponse;
                }
                if (string.IsNullOrEmpty(restoreOperationData.HypervisorVirtualMachineUuid))
                {
                    ResponseMapper.MapFail(simpleResponse, "ALTERR_REST_111", null);
                    return simpleResponse;
                }
                if (string.IsNullOrEmpty(restoreOperationData.RestoreBackupVersion))
                {
                    ResponseMapper.MapFail(simpleResponse, "ALTERR_REST_112", null);
                    return simpleResponse;
                }
                if (string.IsNullOrEmpty(restoreOperationData.RestoreToLocation))
                {
                    ResponseMapper.MapFail(simpleResponse, "ALTERR_REST_113", null);
                    return simpleResponse;
                }
                if (string.IsNullOrEmpty(restoreOperationData.RestoreFromLocationId))
                {
                    ResponseMapper.MapFail(simpleResponse, "ALTERR_REST_114", null);
                    return simpleResponse;
                }
                // Declared outside the inner try so the values found during VM and version lookup
                // stay usable after it.
                Guid realmId;
                string restoreToHostId;
                RestoreAdditionalInformation restoreAdditionalInformation;
                ServiceReturn res;
                Host restoreToHost;
                // Everything thrown in this block, including authentication failures from the
                // lookups, is absorbed by the bare catch below and reported as ALTERR_REST_046
                // rather than with the outer handlers' codes.
                try
                {
                    //Get VM details
                    var virtualMachinesResponse = GetVirtualMachines(sessionToken, "0");
                    // GetVirtualMachines is another action of this controller; its failure is
                    // mapped to the same 046 code as every other lookup failure here.
                    if (!virtualMachinesResponse.Success)
                    {
                        ResponseMapper.MapFail(simpleResponse, "ALTERR_REST_046", null);
                        return simpleResponse;
                    }
                    // A VM matches on its hypervisor UUID, and also on the hypervisor reference
                    // only when the request supplies one; with a null reference, the same UUID on
                    // several hypervisors would produce several matches.
                    var matchingVms = virtualMachinesResponse.VirtualMachines.Where(x => x.HypervisorVirtualMachineUuid == restoreOperationData.HypervisorVirtualMachineUuid && ((restoreOperationData.LannotoHypervisorRef == null) || (x.LannotoHypervisorRef == restoreOperationData.LannotoHypervisorRef)));
                    // Exactly one match is required: zero or several matches are both logged with
                    // the count and rejected, so an ambiguous UUID needs LannotoHypervisorRef to
                    // single it out.
                    if (matchingVms.Count() != 1)
                    {
                        Tracer.Info($"{matchingVms.Count()} vms with vm id {restoreOperationData.HypervisorVirtualMachineUuid} and host id {restoreOperationData.LannotoHypervisorRef} found.", this);
                        ResponseMapper.MapFail(simpleResponse, "ALTERR_REST_046", null);
                        return simpleResponse;
                    }
                    // The version lookup is keyed by this VM's LannotoVirtualMachineRef, not the
                    // request's UUID, and is limited to the requested source location.
                    var originalVirtualMachine = matchingVms.First();
                    //Get Versions
                    var versionResponse = GetVirtualMachineRestoreableVersions(sessionToken, originalVirtualMachine.LannotoVirtualMachineRef, restoreOperationData.RestoreFromLocationId);
                    if (!versionResponse.Success)
                    {
                        ResponseMapper.MapFail(simpleResponse, "ALTERR_REST_046", null);
                        return simpleResponse;
                    }
                    var detailsList = versionResponse.VirtualMachineRestoreDetails;
                    // Both stay at their defaults unless a version is found; the versionFound
                    // check below stops them being used in that state.
                    restoreToHostId = null;
                    realmId = default(Guid);
                    var versionFound = false;

                    // Entries are scanned in order and the first one listing the requested version
                    // wins; later entries with the same version are ignored.
                    foreach (var vmRestoreDetails in detailsList)
                    {
                        // When the version is flagged UTC, only VersionsUtc is searched, and
                        // continue skips the local Versions list for that entry, so a version
                        // string is matched against one time base only.
                        if (restoreOperationData.RestoreBackupVersionIsUtc)
                        {
                            if (vmRestoreDetails.VersionsUtc?.FirstOrDefault(x => x == restoreOperationData.RestoreBackupVersion) != null)
                            {
                                // VersionsUtc and RealmIds are read as parallel lists: a version
                                // at position 2 selects the realm at position 2. A shorter
                                // RealmIds makes ElementAt throw, which the bare catch turns into
                                // 046.
                                var versionIndex = vmRestoreDetails.VersionsUtc.IndexOf(restoreOperationData.RestoreBackupVersion);
                                realmId = vmRestoreDetails.RealmIds.ElementAt(versionIndex);
                                var selectors = vmRestoreDetails.RealmSelectors.FirstOrDefault();
                                // The host recorded with the matching backup becomes the job's
                                // host, separate from the restore destination host given in the
                                // request.
                                restoreToHostId = vmRestoreDetails.LannotoHostId;
                                versionFound = true;
                                break;
                            }
                            continue;
                        }

                        // Same lookup against the local-time Versions list, paired with RealmIds
                        // by index in the same way.
                        if (vmRestoreDetails.Versions?.FirstOrDefault(x => x == restoreOperationData.RestoreBackupVersion) != null)
                        {
                            var versionIndex = vmRestoreDetails.Versions.IndexOf(restoreOperationData.RestoreBackupVersion);
                            realmId = vmRestoreDetails.RealmIds.ElementAt(versionIndex);
                            var selectors = vmRestoreDetails.RealmSelectors.FirstOrDefault();
                            restoreToHostId = vmRestoreDetails.LannotoHostId;
                            versionFound = true;
                            break;
                        }
                    }

                    if (!versionFound)
                    {
                        ResponseMapper.MapFail(simpleResponse, "ALTERR_REST_046", null);
                        return simpleResponse;
                    }
                }
                catch
                {
                    ResponseMapper.MapFail(simpleResponse, "ALTERR_REST_046", null);
                    return simpleResponse;
                }

                // The realm picked from the matched version travels to the job only as serialised
                // extra information inside the operation parameters.
                restoreAdditionalInformation = new RestoreAdditionalInformation
                {
                    RealmId = realmId
                };
                // The backup's host must resolve with details; otherwise result stays false and
                // the final MapFail reports 046 with this lookup's ReturnResult.
                res = agentService.ConfigGetHostDetailsOnly(restoreToHostId, out restoreToHost);

                if (res.ReturnResult == ServiceReturnResult.Success && restoreToHost != null)
                {
                    Host destinationHost;
                    // The destination comes straight from RestoreToLannotoHostId and is only
                    // checked to exist; it becomes RestoreToHost in the parameters.
                    res = agentService.ConfigGetHostDetailsOnly(restoreOperationData.RestoreToLannotoHostId, out destinationHost);
                    if (res.ReturnResult == ServiceReturnResult.Success && destinationHost != null)
                    {
                        BackupLocation location;
                        // Read in a unit of work that is disposed right after the Get; the path
                        // edits below are applied to the returned object after it is closed.
                        using (var t = config.GetConfigUow(true))
                        {
                            location = t.BackupLocations.Get(restoreOperationData.RestoreFromLocationId);
                        }
                        // A missing location leaves result false, so the request fails with 046
                        // while res still holds the destination host lookup's result.
                        if (location != null)
                        {
                            // A ServerBackupLocation marks an offsite restore, which selects both
                            // the SecondaryRemoteRestore operation type and
                            // OffsiteRestoreParameters below.
                            bool isOffsite = location is ServerBackupLocation;
                            // Each concrete type takes BackupFolderPath in its own field: network
                            // locations as UncPath and server locations as RealmFolderPath, both
                            // unchanged; other location types keep their stored paths.
                            if (location is LocalBackupLocation)
                            {
                                // For a local location, the share path and share credentials are
                                // cleared and Directory takes BackupFolderPath minus its first
                                // three characters, so D:\Backups\Vm becomes Backups\Vm; a null
                                // path or one shorter than three characters throws and is reported
                                // as 047.
                                var locationCasted = (LocalBackupLocation)location;
                                // make sure all network related details are removed
                                if (!string.IsNullOrEmpty(locationCasted.SharedAsPath))
                                {
                                    ((LocalBackupLocation)location).SharedAsPath = null;
                                }
                                if (locationCasted.SharedAsCredentials != null)
                                {
                                    ((LocalBackupLocation)location).SharedAsCredentials = null;
                                }
                                ((LocalBackupLocation)location).Directory = restoreOperationData.BackupFolderPath.Substring(3);
                            }
                            else if (location is NetworkBackupLocation)
                            {
                                ((NetworkBackupLocation)location).UncPath = restoreOperationData.BackupFolderPath;
                            }
                            else if (location is ServerBackupLocation)
                            {
                                ((ServerBackupLocation)location).RealmFolderPath = restoreOperationData.BackupFolderPath;
                            }
                            // Fills the job's identity and scheduling: a fresh GUID as ID,
                            // cluster, host and labels from the backup's host, the VM name set to
                            // the restored name, no database id, agent as trigger, OperationTime
                            // in local time and no schedule.
                            job = new Vmb.SharedContracts.Data.Jobs.Job
                            {
                                ID = Guid.NewGuid().ToString(),
                                CustomerId = restoreOperationData.CustomerId,
                                ClusterId = restoreToHost.ClusterId,
                                HostId = restoreToHost.ID,
                                VmName = restoreOperationData.RestoredVirtualMachineName,
                                VirtualMachineSystemId = restoreOperationData.HypervisorVirtualMachineUuid,
                                VirtualMachineDbId = null,
                                HostLabel = restoreToHost.HostLabel,
                                HostName = restoreToHost.HostName,
                                HostType = restoreToHost.HostType,
                                JobType = new Vmb.SharedContracts.Data.Jobs.JobType
                                {
                                    OperationType = isOffsite ? JobOperationType.SecondaryRemoteRestore : JobOperationType.Restore
                                },
                                OperationTime = DateTime.Now,
                                TriggerType = TriggerType.Agent,
                                ScheduledTime = null
                            };

                            // The version text must be exactly yyyy-MM-dd-HH-mm-ss. Any other
                            // shape throws FormatException here, after the version was already
                            // matched as a string, and ends in the 047 handler.
                            var restoreBackupVersion = DateTime.ParseExact(
                                restoreOperationData.RestoreBackupVersion,
                                "yyyy-MM-dd-HH-mm-ss",
                                System.Globalization.CultureInfo.InvariantCulture);

                            // A UTC-flagged value is only relabelled as Utc. Otherwise the parsed
                            // Unspecified value is treated as local time and shifted, so 10:00 on
                            // a machine at UTC+2 becomes 08:00 UTC.
                            restoreBackupVersion =
                                restoreOperationData.RestoreBackupVersionIsUtc ?
                                DateTime.SpecifyKind(restoreBackupVersion, DateTimeKind.Utc) :
                                restoreBackupVersion.ToUniversalTime();

                            // Both branches fill identical fields and differ only in the parameter
                            // class. RestoreToLocation serves as data store, main path and VHD
                            // path, the decryption key comes from the request rather than config,
                            // and overwrite, sandbox and checksum verification are off.
                            if (isOffsite)
                            {
                                job.OperationParameters = new OffsiteRestoreParameters
                                {
                                    RestoreToHost = destinationHost,
                                    RestoreFromLocation = location,
                                    DecryptionKey = restoreOperationData.DecryptionKey,
                                    DisableNicCard = restoreOperationData.DisableNicOnRestoredVirtualMachine,
                                    LoadDecryptionKeyFromConfig = false,
                                    Overwrite = false,
                                    OldRestoreVmName = restoreOperationData.OriginalVirtualMachineName,
                                    NewRestoreVmName = restoreOperationData.RestoredVirtualMachineName,
                                    DataStoreName = restoreOperationData.RestoreToLocation,
                                    MainRestorePath = restoreOperationData.RestoreToLocation,
                                    VhdRestorePath = restoreOperationData.RestoreToLocation,
                                    VersionTime = restoreBackupVersion,
                                    SandboxRestore = false,
                                    RestoreWithChecksumVerifications = false,
                                    BackupVersionFormat = BackupVersionFormatMapper.LatestBackupVersionFormat,
                                    SerializedExtraInformation = restoreAdditionalInformation.Serialize()
                                };
                            }
                            else
                            {
                                // Used for every location that is not a ServerBackupLocation,
                                // including local and network ones.
                                job.OperationParameters = new RestoreParameters
                                {
                                    RestoreToHost = destinationHost,
                                    RestoreFromLocation = location,
                                    DecryptionKey = restoreOperationData.DecryptionKey,
                                    DisableNicCard = restoreOperationData.DisableNicOnRestoredVirtualMachine,
                                    LoadDecryptionKeyFromConfig = false,
                                    Overwrite = false,
                                    OldRestoreVmName = restoreOperationData.OriginalVirtualMachineName,
                                    NewRestoreVmName = restoreOperationData.RestoredVirtualMachineName,
                                    DataStoreName = restoreOperationData.RestoreToLocation,
                                    MainRestorePath = restoreOperationData.RestoreToLocation,
                                    VhdRestorePath = restoreOperationData.RestoreToLocation,
                                    VersionTime = restoreBackupVersion,
                                    SandboxRestore = false,
                                    RestoreWithChecksumVerifications = false,
                                    BackupVersionFormat = BackupVersionFormatMapper.LatestBackupVersionFormat,
                                    SerializedExtraInformation = restoreAdditionalInformation.Serialize()
                                };
                            }
                            // AddJob queues the job; success means it was accepted, and the job's
                            // GUID is what the client receives to track or abort it.
                            res = agentService.AddJob(job);
                            if (res.ReturnResult == ServiceReturnResult.Success)
                            {
                                result = true;
                            }
                        }
                    }
                }
                // Any failed host lookup, missing location or rejected AddJob lands in the else
                // branch with the last service result attached.
                if (result)
                {
                    simpleResponse.Data = job.ID;
                    ResponseMapper.MapSuccess(simpleResponse);
                    return simpleResponse;
                }
                else
                {
                    ResponseMapper.MapFail(simpleResponse, "ALTERR_REST_046", res.ReturnResult);
                    return simpleResponse;
                }
            }
            catch (AuthenticationException ex)
            {
                // Authentication failures raised outside the inner lookup block get their own
                // code, 075; all other exceptions get 047.
                Tracer.Error("Call failed", ex, this);
                ResponseMapper.MapFail(simpleResponse, "ALTERR_REST_075", ex);
                return simpleResponse;
            }
            catch (Exception ex)
            {
                Tracer.Error("Call failed", ex, this);
                ResponseMapper.MapFail(simpleResponse, "ALTERR_REST_047", ex);
                return simpleResponse;
            }
        }

        // Abort specified job operation
        [Route("instructions/abort-operation/{sessionToken}/{operationGuid}")]
        [HttpPost]
        [JsonWebToken(true)]
        [System.Web.Http.Description.ResponseType(typeof(BaseResponse))]
        public BaseResponse AbortOperation(string sessionToken, string operationGuid)
        {
            // A single agentService.AbortJob call decides the outcome; the operation identifier is
            // passed through exactly as received.
            var response = new BaseResponse();
            try
            {
                var res = agentService.AbortJob(operationGuid);
                if (res.ReturnResult == ServiceReturnResult.Success)
                {
                    ResponseMapper.MapSuccess(response);
                    return response;
                }
                else
                {
                    // Any non-success ReturnResult from the agent service is attached to the 050
                    // failure.
                    ResponseMapper.MapFail(response, "ALTERR_REST_050", res.ReturnResult);
                    return response;
                }
            }
            catch (AuthenticationException ex)
            {
                // Exceptions are split as in the restore endpoint: authentication failures report
                // 077, all others 051.
                Tracer.Error("Call failed", ex, this);
                ResponseMapper.MapFail(response, "ALTERR_REST_077", ex);
                return response;
            }
            catch (Exception ex)
            {
                Tracer.Error("Call failed", ex, this);
                ResponseMapper.MapFail(response, "ALTERR_REST_051", ex);
                return response;
            }
        }

        // Trigger a free space wizard job for the given VM and location
        [Route("instructions/trigger-freespace-wizard/{sessionToken}")]
        [HttpPost]
        [JsonWebToken(true)]
        public SimpleResponse TriggerFreeSpaceWizard(string sessionToken, [FromBody] FreeSpaceWizardOperationData freeSpaceWizardOperationData)
        {
            var simpleResponse = new SimpleResponse();
            // Filled by PerformRetentionJob through its out parameter and returned as Data on
            // success; stays empty otherwise.
            var retentionOutcome = "";

            // Check and validate parameters
            if (!freeSpaceWizardOperationData.DeleteAll && string.IsNullOrEmpty(freeSpaceWizardOperationData.CutOff))
            {
                ResponseMapper.MapFail(simpleResponse, "ALTERR_REST_160", null);
                return simpleResponse;
            }
            // With DeleteAll the cutoff stays DateTime.MinValue and any CutOff text is ignored.
            DateTime freeSpaceWizardCutOffDate = DateTime.MinValue;
            if (!freeSpaceWizardOperationData.DeleteAll)
            {
                // Parsing also sits outside the try: a CutOff not in yyyy-MM-dd-HH-mm-ss form
                // throws FormatException to the caller instead of producing an ALTERR response.
                freeSpaceWizardCutOffDate = DateTime.ParseExact(
                freeSpaceWizardOperationData.CutOff,
                "yyyy-MM-dd-HH-mm-ss",
                System.Globalization.CultureInfo.InvariantCulture);
                // Same UTC conversion as the restore version: relabel when flagged UTC, otherwise
                // convert from local time.
                freeSpaceWizardCutOffDate =
                    freeSpaceWizardOperationData.CutoffIsUtc ?
                    DateTime.SpecifyKind(freeSpaceWizardCutOffDate, DateTimeKind.Utc) :
                    freeSpaceWizardCutOffDate.ToUniversalTime();
            }

            // Perform action
            try
            {
                // Starts as null; every path that reaches the final checks goes through
                // ConfigGetBackupLocation first, which assigns it.
                ServiceReturn res = null;
                var success = false;
                // The VM system id is checked before the location id, giving codes 158 and 159
                // respectively.
                if (string.IsNullOrEmpty(freeSpaceWizardOperationData.HypervisorVirtualMachineSystemId))
                {
                    ResponseMapper.MapFail(simpleResponse, "ALTERR_REST_158", null);
                    return simpleResponse;
                }
                if (string.IsNullOrEmpty(freeSpaceWizardOperationData.BackupLocationId))
                {
                    ResponseMapper.MapFail(simpleResponse, "ALTERR_REST_159", null);
                    return simpleResponse;
                }
                // The decryption key is checked against the request's cluster, VM, location and
                // raw CutOff text before any location lookup; a null SecurityChallengeCredentials
                // throws and ends in 162.
                if (!PreviousDecryptionKeyValid(sessionToken, freeSpaceWizardOperationData.SecurityChallengeCredentials.DecryptionKey, freeSpaceWizardOperationData.ClusterId, freeSpaceWizardOperationData.HypervisorVirtualMachineSystemId, freeSpaceWizardOperationData.VirtualMachineRef,
                    freeSpaceWizardOperationData.BackupLocationId, freeSpaceWizardOperationData.IsPrimary, freeSpaceWizardOperationData.CutOff,
                    freeSpaceWizardOperationData.CutoffIsUtc, freeSpaceWizardOperationData.DeleteAll))
                {
                    ResponseMapper.MapFail(simpleResponse, "ALTERR_REST_168", null);
                    return simpleResponse;
                }

                BackupLocation location;
                // Unlike the restore path, the location is fetched through the agent service with
                // the session token.
                res = agentService.ConfigGetBackupLocation(sessionToken, freeSpaceWizardOperationData.BackupLocationId, out location);
                if (res.ReturnResult == ServiceReturnResult.Success && location != null)
                {
                    if (location is LocalBackupLocation)
                    {
                        // Same per-type path rewrite as the restore endpoint: a local location
                        // loses its share details and takes BackupFolderPath minus its first three
                        // characters, while network and server locations take it unchanged.
                        var dash = (LocalBackupLocation)location;
                        // make sure all network related details are removed
                        if (!string.IsNullOrEmpty(dash.SharedAsPath))
                        {
                            ((LocalBackupLocation)location).SharedAsPath = null;
                        }
                        if (dash.SharedAsCredentials != null)
                        {
                            ((LocalBackupLocation)location).SharedAsCredentials = null;
                        }
                        ((LocalBackupLocation)location).Directory = freeSpaceWizardOperationData.BackupFolderPath.Substring(3);
                    }
                    else if (location is NetworkBackupLocation)
                    {
                        ((NetworkBackupLocation)location).UncPath = freeSpaceWizardOperationData.BackupFolderPath;
                    }
                    else if (location is ServerBackupLocation)
                    {
                        ((ServerBackupLocation)location).RealmFolderPath = freeSpaceWizardOperationData.BackupFolderPath;
                    }
                    // Only identifiers from the request fill this VM record and the host below; no
                    // lookup confirms them.
                    var restoreDetails = new Vmb.SharedContracts.Data.BackupData.VirtualMachineRestoreDetails
                    {
                        ClusterId = freeSpaceWizardOperationData.ClusterId,
                        VirtualMachineSystemId = freeSpaceWizardOperationData.HypervisorVirtualMachineSystemId,
                        HostId = freeSpaceWizardOperationData.HostId
                    };
                    var host = new Host
                    {
                        ID = freeSpaceWizardOperationData.HostId,
                        ClusterId = freeSpaceWizardOperationData.ClusterId
                    };
                    // DeleteOlderThan receives the UTC cutoff or MinValue, and DeleteFolder
                    // mirrors DeleteAll, so a delete-all request asks for the folder to be
                    // removed; the customer id is left empty and data files are not shrunk.
                    var param = new RetentionParameters
                    {
                        VirtualMachine = restoreDetails,
                        Host = host,
                        ClusterId = freeSpaceWizardOperationData.ClusterId,
                        BackupLocation = location,
                        DeleteOlderThan = freeSpaceWizardCutOffDate,
                        IsPrimaryLocation = freeSpaceWizardOperationData.IsPrimary,
                        DeleteFolder = freeSpaceWizardOperationData.DeleteAll,
                        VersionFormat = BackupVersionFormatMapper.LatestBackupVersionFormat,
                        CustomerId = "",
                        ShrinkDataFiles = false
                    };
                    // A one-element list, since PerformRetentionJob takes a batch of parameters.
                    List<RetentionParameters> parameters = new List<RetentionParameters>
                    {
                        param
                    };
                    Dictionary<HostVmBackupLocationIdentifier, long> retentionOutcomes = new Dictionary<HostVmBackupLocationIdentifier, long>();
                    // The outcomes dictionary created above is replaced by the out argument; only
                    // the outcome text reaches the response.
                    res = agentService.PerformRetentionJob(sessionToken, parameters, Lannoto.Contracts.Mappers.Rest.SecurityChallengeCredentialsMapper.ToSecurityChallengeCredentials(freeSpaceWizardOperationData.SecurityChallengeCredentials), out retentionOutcomes, out retentionOutcome);
                    if (res.ReturnResult == ServiceReturnResult.Success)
                    {
                        success = true;
                    }

                }
                // On failure, a Deleting result is reported as 167; any other result, including a
                // failed location lookup, is reported as 163 with the result attached.
                if (success)
                {
                    simpleResponse.Data = retentionOutcome;
                    ResponseMapper.MapSuccess(simpleResponse);
                    return simpleResponse;
                }
                else if (res.ReturnResult == ServiceReturnResult.Deleting)
                {
                    ResponseMapper.MapFail(simpleResponse, "ALTERR_REST_167", null);
                    return simpleResponse;
                }
                else
                {
                    ResponseMapper.MapFail(simpleResponse, "ALTERR_REST_163", res.ReturnResult);
                    return simpleResponse;
                }
            }
            catch (AuthenticationException ex)
            {
                // Authentication failures inside the try report 161; all other exceptions there
                // report 162.
                Tracer.Error("Call failed", ex, this);
                ResponseMapper.MapFail(simpleResponse, "ALTERR_REST_161", ex);
                return simpleResponse;
            }
            catch (Exception ex)
            {
                Tracer.Error("Call failed", ex, this);
                ResponseMapper.MapFail(simpleResponse, "ALTERR_REST_162", ex);
                return simpleResponse;
            }
        }
    }
}
