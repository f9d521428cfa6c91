/*
 * Turns REST requests into agent jobs: restoring a virtual machine from a chosen backup version,
 * aborting a running operation, starting a free-space wizard cleanup and seeding a machine's
 * backups offsite. Each method takes a session token and resolves agent connection details from
 * it. It then opens a connection through the shared proxy field and makes its agent calls inside a
 * delegate. Results go into captured locals, which the method reads after OpenConnection returns,
 * so it relies on the delegate having run by then. Failures inside the try blocks are not thrown;
 * ResponseMapper turns them into error constants on the returned response, and exceptions are also
 * logged through Tracer, with authentication failures given their own constant. The job-creating
 * methods put the new job id in the response Data on success.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using Lannoto.Common.Tracing;
using Lannoto.Contracts;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Contracts.Mappers.BackupData;
using Lannoto.Factories;
using Lannoto.Resources.Strings;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Proxy;
using Lannoto.Services.Rest.Library.Interface;
using Lannoto.Services.Rest.Library.Interface.DTO;
using Lannoto.Services.Rest.Library.Interface.POST;
using Lannoto.Services.Rest.Library.Interface.Responses;
using Lannoto.Services.Rest.Library.Mappers;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using WelleRix.Contracts.Dto;
using Job = Lannoto.Vmb.SharedContracts.Data.Jobs.Job;
using JobOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType;
using JobType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobType;
using NetworkBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.NetworkBackupLocation;
using VirtualMachine = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine;
using BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation;
using CloudBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.CloudBackupLocation;
using Host = Lannoto.Vmb.SharedContracts.Data.Config.Host;
using LocalBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.LocalBackupLocation;
using S3BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.S3BackupLocation;
using ServerBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.ServerBackupLocation;
using Lannoto.Services.Rest.Library.Helpers;
 
 namespace Lannoto.Services.Rest.Library
{
    public partial class RestService : IRestService
    {
          /// <summary>
          /// Validates the request, finds the realm and source host that hold the requested backup
          /// version, then asks the agent to queue a Restore or OffsiteRestore job. On success it
          /// returns the new job id in Data.
          /// </summary>
          public SimpleResponse RestoreVirtualMachine(string sessionToken, RestoreOperationData restoreOperationData)
        {
            var response = new SimpleResponse();
            try
            {
                // result, operationSuccess and job are assigned inside the proxy delegate and read
                // after OpenConnection returns. result keeps the return of the last agent call
                // made, so a failure partway through the chain is reported with that call's own
                // result code.
                ServiceReturn result = null;
                bool operationSuccess = false;
                Job job = new Job();
                // Set by the version search below from the storage entry that holds the version.
                // It names the host fetched later as fromHost.
                String hypervisorHostId=null;

                // Resolved before the field checks, so any exception it raises goes to the catch
                // blocks at the end of the method rather than to a field error.
                var agentConnectionDetails = GetConnectionFromSessionToken(sessionToken);

                // Each required field is checked in turn, and the first null or empty one ends the
                // call with its own error constant. Nothing reaches the agent until all six checks
                // pass.
                if (string.IsNullOrEmpty(restoreOperationData.OriginalVirtualMachineName))
                {
                    ResponseMapper.MapFail(response, ErrorConstants.REST_ERROR_ID109);
                    return response;
                }

              
                if (string.IsNullOrEmpty(restoreOperationData.RestoredVirtualMachineName))
                {
                    ResponseMapper.MapFail(response, ErrorConstants.REST_ERROR_ID110);
                    return response;
                }
             
                if (string.IsNullOrEmpty(restoreOperationData.HypervisorVirtualMachineUuid))
                {
                    ResponseMapper.MapFail(response, ErrorConstants.REST_ERROR_ID111);
                    return response;
                }

                if (string.IsNullOrEmpty(restoreOperationData.RestoreBackupVersion))
                {
                    ResponseMapper.MapFail(response, ErrorConstants.REST_ERROR_ID112);
                    return response;
                }

                if (string.IsNullOrEmpty(restoreOperationData.RestoreToLocation))
                {
                    ResponseMapper.MapFail(response, ErrorConstants.REST_ERROR_ID113);
                    return response;
                }

                if (string.IsNullOrEmpty(restoreOperationData.RestoreFromLocationId))
                {
                    ResponseMapper.MapFail(response, ErrorConstants.REST_ERROR_ID114);
                    return response;
                }

                // Starts as an empty Guid and is used only after a matching version has replaced
                // it, because the search fails the call when no version matches.
                var realmId = new Guid();
                // Any exception in this lookup, for example an index past the end of RealmIds, is
                // caught and reported with the same error constant as a missing machine or
                // version.
                try
                {
                    // The second argument is passed as the literal "0". The requested machine is
                    // then matched on its hypervisor UUID, not on either name in the request.
                    var virtualmachines = GetVirtualMachines(sessionToken, "0");

                    if (!virtualmachines.Success)
                    {
                        ResponseMapper.MapFail(response, ErrorConstants.REST_ERROR_ID046);
                        return response;
                    }

                    // The null-conditional operator makes a null machine list count the same as no
                    // match.
                    var vm = virtualmachines.VirtualMachines?.FirstOrDefault(x =>
                        x.HypervisorVirtualMachineUuid == restoreOperationData.HypervisorVirtualMachineUuid);

                    if (vm == null)
                    {
                        ResponseMapper.MapFail(response, ErrorConstants.REST_ERROR_ID046);
                        return response;
                    }

                    // Restorable versions are looked up for this machine at the requested source
                    // location only, and come back grouped per backup storage entry.
                    var options = GetVirtualMachineRestoreableVersions(sessionToken, vm.LannotoVirtualMachineRef,
                        restoreOperationData.RestoreFromLocationId);

                    if (!options.Success)
                    {
                        ResponseMapper.MapFail(response, ErrorConstants.REST_ERROR_ID046);
                        return response;
                    }

                    var backupStorageIdentifiers = options.VirtualMachineRestoreDetails;
                    bool versionFound = false;

                    // Walks the storage entries in order and stops at the first one that contains
                    // the requested version string. The version lists and RealmIds are parallel,
                    // so the position of the version picks the realm. For example, if VersionsUtc
                    // is [a, b, c] and b is requested, index 1 selects RealmIds[1].
                    foreach (var backupStorageIdentifier in backupStorageIdentifiers)
                    {
                        // The flag decides which list is matched: VersionsUtc when the caller sent
                        // a UTC timestamp, Versions otherwise. Matching is exact string equality,
                        // so the caller must send the version text exactly as it is listed.
                        if (restoreOperationData.RestoreBackupVersionIsUtc)
                        {
                            var version = backupStorageIdentifier.VersionsUtc
                                ?.FirstOrDefault(x => x == restoreOperationData.RestoreBackupVersion);
                            if (version==null)
                                continue;

                            var index = backupStorageIdentifier.VersionsUtc.IndexOf(restoreOperationData.RestoreBackupVersion);
                            realmId = backupStorageIdentifier.RealmIds.ElementAt(index);


                            var selector = backupStorageIdentifier.RealmSelectors.FirstOrDefault();

                            // The source host is taken from the same storage entry that holds the
                            // version, so the job runs against the host that made the backup.
                            hypervisorHostId = backupStorageIdentifier.LannotoHostId;

                            versionFound = true;
                            break;
                        }

                        else

                        {
                            var version = backupStorageIdentifier.Versions?.FirstOrDefault(x => x == restoreOperationData.RestoreBackupVersion);
                            if (version != null)
                            {
                                var index =
                                    backupStorageIdentifier.Versions.IndexOf(restoreOperationData.RestoreBackupVersion);
                                realmId = backupStorageIdentifier.RealmIds.ElementAt(index);


                                var selector = backupStorageIdentifier.RealmSelectors.FirstOrDefault();

                                hypervisorHostId = backupStorageIdentifier.LannotoHostId;

                                versionFound = true;
                                break;
                            }
                        }

                        
                    }

                    // Reached when no entry lists the version, and also when the entry list is
                    // empty.
                    if (!versionFound)
                    {
                        ResponseMapper.MapFail(response, ErrorConstants.REST_ERROR_ID046);
                        return response;
                    }
                }
                catch
                {
                    ResponseMapper.MapFail(response, ErrorConstants.REST_ERROR_ID046);
                    return response;
                }


                // The realm id reaches the agent only in serialized form, as
                // SerializedExtraInformation in the job parameters.
                var restoreAdditionalInformation=new RestoreAdditionalInformation{RealmId = realmId};

                // All agent calls share this one connection. Each step runs only when the previous
                // one returned Success with a non-null object, so an early failure leaves
                // operationSuccess false and result holding that step's return.
                proxy.OpenConnection(agentConnectionDetails,
                    delegate (IAgentService serviceProxy)
                    {
                        // The source host's cluster, id, label, name and type fill in the job
                        // below.
                        result = serviceProxy.ConfigGetHost(sessionToken, hypervisorHostId, true, out Host fromHost);
                        if (result.ReturnResult == ServiceReturnResult.Success && fromHost != null)
                        {
                            // The destination host comes from the request, not from the backup
                            // entry, so the machine can be restored onto a different host.
                            result = serviceProxy.ConfigGetHost(sessionToken, restoreOperationData.RestoreToLannotoHostId, true, out Host toHost);
                            if (result.ReturnResult == ServiceReturnResult.Success && toHost != null)
                            {


                                result = serviceProxy.ConfigGetBackupLocation(sessionToken, restoreOperationData.RestoreFromLocationId, out BackupLocation backupLoc);
                                if (result.ReturnResult == ServiceReturnResult.Success && backupLoc != null)
                                {
                                    // Server, cloud and S3 locations make this an offsite restore;
                                    // local and network locations give a plain restore. A
                                    // ServerBackupLocation is offsite and also gets a folder path
                                    // below.
                                    bool offsiteRestore = backupLoc is ServerBackupLocation ||
                                                          backupLoc is CloudBackupLocation ||
                                                          backupLoc is S3BackupLocation;

                                    // The location returned by the agent is changed in memory with
                                    // the folder from the request before it is attached to the
                                    // job. For a local location the share path and credentials are
                                    // cleared, and Directory takes BackupFolderPath without its
                                    // first three characters, so "D:\Backups" becomes "Backups". A
                                    // path shorter than three characters makes Substring throw.
                                    if (backupLoc is LocalBackupLocation)
                                    {
                                        var localBackupLocation = (LocalBackupLocation) backupLoc;

                                        // localBackupLocation and backupLoc refer to the same
                                        // object, so clearing a value through either cast changes
                                        // the location sent with the job.
                                        if (!String.IsNullOrEmpty(localBackupLocation.SharedAsPath))
                                        {
                                            ((LocalBackupLocation)backupLoc).SharedAsPath = null;
                                        }
                                        if (localBackupLocation.SharedAsCredentials != null)
                                        {
                                            ((LocalBackupLocation) backupLoc).SharedAsCredentials = null;
                                        }

                                        ((LocalBackupLocation)backupLoc).Directory = restoreOperationData.BackupFolderPath.Substring(3);
                                    }
                                    else if (backupLoc is NetworkBackupLocation)
                                    {
                                        ((NetworkBackupLocation)backupLoc).UncPath = restoreOperationData.BackupFolderPath;
                                    }
                                    else if (backupLoc is ServerBackupLocation)
                                    {
                                        ((ServerBackupLocation) backupLoc).RealmFolderPath = restoreOperationData.BackupFolderPath;
                                    }

                                    // A new Guid becomes the job id returned to the caller. The
                                    // job is bound to the source host, named after the restored
                                    // machine, and has no database VM id.
                                    job = new Job
                                    {
                                        ID = Guid.NewGuid().ToString(),
                                        CustomerId = restoreOperationData.CustomerId,
                                        ClusterId = fromHost.ClusterId,
                                        HostId = fromHost.ID,
                                        VmName = restoreOperationData.RestoredVirtualMachineName,
                                        VirtualMachineSystemId = restoreOperationData.HypervisorVirtualMachineUuid,
                                        VirtualMachineDbId = null,
                                        HostLabel = fromHost.HostLabel,
                                        HostName = fromHost.HostName,
                                        HostType = fromHost.HostType,
                                        JobType = new JobType { OperationType = offsiteRestore ? JobOperationType.OffsiteRestore : JobOperationType.Restore },
                                        OperationTime = DateTime.Now,
                                        TriggerType = TriggerType.REST_API,
                                        ScheduledTime = null
                                    };

                                    // The version string must have exactly the form
                                    // yyyy-MM-dd-HH-mm-ss; ParseExact throws on any other text.
                                    var dt = DateTime.ParseExact(restoreOperationData.RestoreBackupVersion, "yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture);

                                    // The parsed value has Unspecified kind. A non-UTC version is
                                    // treated as server local time and converted, while a UTC
                                    // version is only relabelled, so both end up as UTC. For
                                    // example, on a server at UTC+2 a local 10-00-00 becomes 08:00
                                    // UTC.
                                    dt = !restoreOperationData.RestoreBackupVersionIsUtc
                                        ? dt.ToUniversalTime()
                                        : DateTime.SpecifyKind(dt, DateTimeKind.Utc);

                                    // Both parameter classes get identical values, and the class
                                    // matches the job's operation type. RestoreToLocation fills
                                    // the datastore name and both restore paths. Overwrite,
                                    // sandbox and checksum checks are off, and the decryption key
                                    // comes from the request rather than from configuration.
                                    if (offsiteRestore)
                                    {
                                        job.OperationParameters = new OffsiteRestoreParameters
                                        {
                                            RestoreToHost = toHost,
                                            RestoreFromLocation = backupLoc,
                                            DecryptionKey = restoreOperationData.DecryptionKey,
                                            DisableNicCard = restoreOperationData.DisableNicOnRestoredVirtualMachine,
                                            LoadDecryptionKeyFromConfig = false,
                                            Overwrite = false,
                                            OldRestoreVmName = restoreOperationData.OriginalVirtualMachineName,
                                            NewRestoreVmName = restoreOperationData.RestoredVirtualMachineName,
                                            DataStoreName = restoreOperationData.RestoreToLocation,
                                            MainRestorePath = restoreOperationData.RestoreToLocation,
                                            VhdRestorePath = restoreOperationData.RestoreToLocation,
                                            VersionTime = dt,
                                            SandboxRestore = false,
                                            RestoreWithChecksumVerifications = false,
                                            BackupVersionFormat = BackupVersionFormatMapper.LatestBackupVersionFormat,
                                            SerializedExtraInformation = restoreAdditionalInformation.Serialize(),
                                        };
                                    }
                                    else
                                    {
                                        job.OperationParameters = new RestoreParameters
                                        {
                                            RestoreToHost = toHost,
                                            RestoreFromLocation = backupLoc,
                                            DecryptionKey = restoreOperationData.DecryptionKey,
                                            DisableNicCard = restoreOperationData.DisableNicOnRestoredVirtualMachine,
                                            LoadDecryptionKeyFromConfig = false,
                                            Overwrite = false,
                                            OldRestoreVmName = restoreOperationData.OriginalVirtualMachineName,
                                            NewRestoreVmName = restoreOperationData.RestoredVirtualMachineName,
                                            DataStoreName = restoreOperationData.RestoreToLocation,
                                            MainRestorePath = restoreOperationData.RestoreToLocation,
                                            VhdRestorePath = restoreOperationData.RestoreToLocation,
                                            VersionTime = dt,
                                            SandboxRestore = false,
                                            RestoreWithChecksumVerifications = false,
                                            BackupVersionFormat = BackupVersionFormatMapper.LatestBackupVersionFormat,
                                            SerializedExtraInformation = restoreAdditionalInformation.Serialize(),
                                        };
                                    }

                                    // Only a Success from AddJob marks the operation as done. The
                                    // job id was assigned locally above and is not read back from
                                    // the agent.
                                    result = serviceProxy.AddJob(sessionToken, job);

                                    if (result.ReturnResult == ServiceReturnResult.Success)
                                    {
                                        operationSuccess = true;
                                    }
                                }
                            }
                        }
                    }, null);



                // job is replaced only after the backup location step succeeds, so job.ID is read
                // only once AddJob has accepted that job.
                if (operationSuccess)
                {
                    response.Data = job.ID;
                    ResponseMapper.MapSuccess(response);
                    return response;
                }

                // result holds the return of whichever agent call ran last, so the fail response
                // carries that call's result code.
                ResponseMapper.MapFail(response, ErrorConstants.REST_ERROR_ID046, result.ReturnResult);
                return response;
            }
            catch (System.Security.Authentication.AuthenticationException ax)
            {
                // Authentication exceptions get their own error constant; any other exception goes
                // to the general catch below with a different one.
                Tracer.Error("Call failed", ax, this, "RestoreVirtualMachine");
                ResponseMapper.MapFail(response, ErrorConstants.REST_ERROR_ID075, ax);
                return response;
            }
            catch (Exception exp)
            {
                Tracer.Error("Call failed", exp, this, "RestoreVirtualMachine");
                ResponseMapper.MapFail(response, ErrorConstants.REST_ERROR_ID047, exp);

                return response;
            }
        }

          /// <summary>
          /// Asks the agent to abort the job with the given operation id. The id is passed on as
          /// given, with no lookup or format check here.
          /// </summary>
          public BaseResponse AbortOperation(string sessionToken, string operationGuid)
          {
              var  baseResponse = new BaseResponse();

              try
            {
                ServiceReturn result = null;
                var agentConnectionDetails = GetConnectionFromSessionToken(sessionToken);
                proxy.OpenConnection(agentConnectionDetails, delegate (IAgentService serviceProxy)
                {
                    result = serviceProxy.AbortJob(sessionToken, operationGuid);
                }, null);

                // result is set inside the delegate. A non-success return is passed on in the fail
                // response, so the caller sees the agent's own result code.
                if (result.ReturnResult == ServiceReturnResult.Success)
                {
                    ResponseMapper.MapSuccess(baseResponse);
                    return baseResponse;
                }

                ResponseMapper.MapFail(baseResponse, ErrorConstants.REST_ERROR_ID050, result.ReturnResult);
                return baseResponse;
            }
            catch (System.Security.Authentication.AuthenticationException ax)
            {
                Tracer.Error("Call failed", ax, this, "AbortOperation");
                ResponseMapper.MapFail(baseResponse, ErrorConstants.REST_ERROR_ID077, ax);
                return baseResponse;
            }
            catch (Exception exp)
            {
                Tracer.Error("Call failed", exp, this, "AbortOperation");
                ResponseMapper.MapFail(baseResponse, ErrorConstants.REST_ERROR_ID051, exp);

                return baseResponse;
            }
        }

          /// <summary>
          /// Queues a FreeSpaceWizard maintenance job for one VM at one backup location. It first
          /// checks the decryption key against those backups and returns the job id on success.
          /// </summary>
          public SimpleResponse TriggerFreeSpaceWizard(string sessionToken, FreeSpaceWizardOperationData freeSpaceWizardOperationData)
          {
              var response = new SimpleResponse();
              string jobId = "";


              // A cut-off is required unless DeleteAll is set.
              if (!freeSpaceWizardOperationData.DeleteAll)
              {
                  if (string.IsNullOrEmpty(freeSpaceWizardOperationData.CutOff))
                   {
                       ResponseMapper.MapFail(response, ErrorConstants.REST_ERROR_ID160);
                       return response;
                   }
               }


              // With DeleteAll set, the cut-off stays DateTime.MinValue and is sent as such in the
              // maintenance parameters.
              DateTime versionTime = DateTime.MinValue;

              if (!freeSpaceWizardOperationData.DeleteAll)
              {
                  // Same yyyy-MM-dd-HH-mm-ss format as restore versions.
                  versionTime = DateTime.ParseExact(freeSpaceWizardOperationData.CutOff, "yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture);

                  // Same UTC rule as in RestoreVirtualMachine: a local cut-off is converted to
                  // UTC, and a UTC cut-off is only relabelled.
                  versionTime = !freeSpaceWizardOperationData.CutoffIsUtc
                      ? versionTime.ToUniversalTime()
                      : DateTime.SpecifyKind(versionTime, DateTimeKind.Utc);
              }

              try
            {
                ServiceReturn result = null;
                bool operationSuccess = false;
                var agentConnectionDetails = GetConnectionFromSessionToken(sessionToken);

                if (string.IsNullOrEmpty(freeSpaceWizardOperationData.HypervisorVirtualMachineSystemId))
                {
                    ResponseMapper.MapFail(response, ErrorConstants.REST_ERROR_ID158);
                    return response;
                }

                if (string.IsNullOrEmpty(freeSpaceWizardOperationData.BackupLocationId))
                {
                    ResponseMapper.MapFail(response, ErrorConstants.REST_ERROR_ID159);
                    return response;
                }

                // The key and the full selection go to PreviousDecryptionKeyValid: cluster, VM,
                // location, primary flag, raw cut-off string, UTC flag and DeleteAll. A false
                // result stops the call before any job is sent.
                var retVal = PreviousDecryptionKeyValid(sessionToken,
                    freeSpaceWizardOperationData.SecurityChallengeCredentials.DecryptionKey,
                    freeSpaceWizardOperationData.ClusterId,
                    freeSpaceWizardOperationData.HypervisorVirtualMachineSystemId,
                    freeSpaceWizardOperationData.VirtualMachineRef,
                    freeSpaceWizardOperationData.BackupLocationId,
                    freeSpaceWizardOperationData.IsPrimary,
                    freeSpaceWizardOperationData.CutOff,
                    freeSpaceWizardOperationData.CutoffIsUtc,
                    freeSpaceWizardOperationData.DeleteAll);

                if (!retVal)
                {
                    ResponseMapper.MapFail(response, ErrorConstants.REST_ERROR_ID168);
                    return response;
                }

                // Exceptions inside the delegate are caught there and turned into an Error result,
                // so the code after OpenConnection sees a failed result instead of an exception.
                proxy.OpenConnection(agentConnectionDetails, delegate (IAgentService serviceProxy)
                {
                    try
                    {
                        // Both the plain decryption key and its hash from the request go to the
                        // agent in the challenge credential.
                        var credential = new ChallengeCredential
                        {
                            DecryptionKey = freeSpaceWizardOperationData.SecurityChallengeCredentials.DecryptionKey,
                            HashedDecryptionKey = freeSpaceWizardOperationData.SecurityChallengeCredentials.HashedDecryptionKey
                        };

                        // The cut-off, cluster, location and VM system id are repeated here in the
                        // maintenance parameters for the agent.
                        var mrp = new MaintenanceRestoreOperationParameters
                        {
                            CutoffDateTime = versionTime,
                            ClusterId = freeSpaceWizardOperationData.ClusterId,
                            ChallengeCredential = credential,
                            BackupLocationId = freeSpaceWizardOperationData.BackupLocationId,
                            HypervisorVmSystemId = freeSpaceWizardOperationData.HypervisorVirtualMachineSystemId
                        };

                        // This initializer does not set an ID; jobId takes whatever job.ID holds
                        // after AddJob returns. The job is marked with the Vmb product type and
                        // has no customer.
                        var job = new Job
                        {
                            HypervisorClusterId = freeSpaceWizardOperationData.ClusterId,
                            CustomerId = null,
                            OperationParameters = mrp,
                            HypervisorHostId = freeSpaceWizardOperationData.ClusterId,
                            HypervisorVmSystemId = freeSpaceWizardOperationData.HypervisorVirtualMachineSystemId,
                            VmDbId = freeSpaceWizardOperationData.VirtualMachineRef,
                            JobType = new JobType
                            {
                                OperationType = JobOperationType.FreeSpaceWizard
                            },
                            OperationTime = DateTime.Now,
                            ReoccurringUntil = null,
                            ScheduledTime = null,
                            TriggerType = TriggerType.REST_API,
                            ProductType = Product.Vmb

                        };

                        result = serviceProxy.AddJob(sessionToken, job);

                        jobId = job.ID;
                        operationSuccess = (result.ReturnResult == ServiceReturnResult.Success);
                    }
                    catch (Exception exp)
                    {
                        operationSuccess = false;
                        result = new ServiceReturn
                        {
                            ReturnResult = ServiceReturnResult.Error
                        };
                        Tracer.Error("Call failed", exp, this, "TriggerFreeSpaceWizard");
                    }
                }, null);

                if (operationSuccess)
                {
                    response.Data = jobId;

                    ResponseMapper.MapSuccess(response);
                    return response;
                }

                // An Unauthorized agent result gets its own error constant. Any other failure
                // carries the agent's result code.
                if (result.ReturnResult == ServiceReturnResult.Unauthorized)
                {
                    ResponseMapper.MapFail(response, ErrorConstants.REST_ERROR_ID167);
                    return response;
                }


                ResponseMapper.MapFail(response, ErrorConstants.REST_ERROR_ID163, result.ReturnResult);
                return response;
            }
            catch (System.Security.Authentication.AuthenticationException ax)
            {
                Tracer.Error("Call failed", ax, this, "TriggerFreeSpaceWizard");
                ResponseMapper.MapFail(response, ErrorConstants.REST_ERROR_ID161, ax);
                return response;
            }
            catch (Exception exp)
            {
                Tracer.Error("Call failed", exp, this, "TriggerFreeSpaceWizard");
                ResponseMapper.MapFail(response, ErrorConstants.REST_ERROR_ID162, exp);
                return response;
            }
        }



        /// <summary>
        /// Queues a seeding job that copies a VM's backups offsite, to disk or to a server
        /// depending on SeedToDisk. The caller's OffsiteCopyParameters become the job's parameters
        /// as given.
        /// </summary>
        private SimpleResponse SeedVirtualMachine(string sessionToken, string lannotoVirtualMachineRef,
            OffsiteCopyParameters offsiteCopyParameters)
        {
            var response = new SimpleResponse();

            try
            {
                ServiceReturn result = null;
                bool operationSuccess = false;
                Job job = new Job();
                var agentConnectionDetails = GetConnectionFromSessionToken(sessionToken);
                proxy.OpenConnection(agentConnectionDetails, delegate (IAgentService serviceProxy)
                {
                    // The VM is fetched by its reference, then its host. First throws if the agent
                    // returns an empty list.
                    result = serviceProxy.ConfigGetVirtualMachine(sessionToken, new List<string>{lannotoVirtualMachineRef}, out List<VirtualMachine> vm);
                    if (result.ReturnResult == ServiceReturnResult.Success && vm != null)
                    {
                        VirtualMachine virtualMachine = vm.First();
                        result = serviceProxy.ConfigGetHost(sessionToken, virtualMachine.HostId, true, out Host fromHost);
                        if (result.ReturnResult == ServiceReturnResult.Success && fromHost != null)
                        {
                            // Unlike the restore job, this one takes the VM's name, system id and
                            // database id from the stored configuration rather than from the
                            // request.
                            job = new Job
                            {
                                ID = Guid.NewGuid().ToString(),
                                ClusterId = fromHost.ClusterId,
                                HostId = fromHost.ID,
                                VmName = virtualMachine.VirtualMachineName,
                                VirtualMachineSystemId = virtualMachine.VirtualMachineSystemId,
                                VirtualMachineDbId = virtualMachine.ID,
                                HostLabel = fromHost.HostLabel,
                                HostName = fromHost.HostName,
                                HostType = fromHost.HostType,
                                JobType = new JobType { OperationType = offsiteCopyParameters.SeedToDisk ? JobOperationType.SeedingDisk : JobOperationType.SeedingServer},
                                OperationTime = DateTime.Now,
                                TriggerType = TriggerType.REST_API,
                                ScheduledTime = null,
                                OperationParameters = offsiteCopyParameters
                            };

                            result = serviceProxy.AddJob(sessionToken, job);

                            if (result.ReturnResult == ServiceReturnResult.Success)
                            { 
                                operationSuccess = true;
                            }
                        }
                    }

                }, null);

                // job is replaced only on the success path inside the delegate, so its ID is read
                // only when AddJob succeeded.
                if (operationSuccess)
                {
                    response.Data = job.ID;
                    ResponseMapper.MapSuccess(response);
                    return response;
                }

                // A failure carries the result of the last agent call made.
                ResponseMapper.MapFail(response, ErrorConstants.REST_ERROR_ID054, result.ReturnResult);
                return response;
            }
            catch (System.Security.Authentication.AuthenticationException ax)
            {
                Tracer.Error("Call failed", ax, this, "SeedVirtualMachine");
                ResponseMapper.MapFail(response, ErrorConstants.REST_ERROR_ID078, ax);
                return response;
            }
            catch (Exception exp)
            {
                Tracer.Error("Call failed", exp, this, "SeedVirtualMachine");
                ResponseMapper.MapFail(response, ErrorConstants.REST_ERROR_ID001, exp);

                return response;
            }
        }
    }
}
