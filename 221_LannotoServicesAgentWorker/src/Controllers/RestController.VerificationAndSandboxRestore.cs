/*
 * Queues two kinds of manual backup jobs for a virtual machine through REST: a verification job
 * and a sandbox restore job. Each handler first checks that required string fields of the request
 * body are non-empty, stopping at the first empty one with its own error code. It then looks up
 * hosts and the backup location through agentService, rewrites the location's path fields from the
 * request's BackupFolderPath, builds a Job with a fresh GUID and a UTC version time, and submits
 * it with agentService.AddJob. The sandbox restore first finds which host holds the requested
 * version, and its realm id, by calling this controller's GetVirtualMachines and
 * GetVirtualMachineRestoreableVersions. Results and exceptions raised inside each handler are
 * returned as a SimpleResponse, with the new job ID in Data on success.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Authentication;
using System.Web.Http;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Rest;
using Lannoto.Contracts.Data.Rest.Responses;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Dto.Rest;
using Lannoto.Contracts.Mappers.BackupData;
using Lannoto.Contracts.Mappers.Rest;
using Lannoto.Services.Agent.Worker.Attributes;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using VirtualMachine = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine;
using Host = Lannoto.Vmb.SharedContracts.Data.Config.Host;
using BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation;

namespace Lannoto.Services.Agent.Worker.Controllers
{
    /// <summary>
    /// Rest API Controller
    /// </summary>
    public partial class RestController : BaseController
    {
        /// <summary>
        /// Verify virtual machine
        /// </summary>
        /// <param name="sessionToken">Session token</param>
        /// <param name="verificationOperationData">Verification operation data</param>
        /// <returns>Whether the operation was successful</returns>
        [Route("instructions/perform-verification/{sessionToken}")]
        [HttpPost]
        [JsonWebToken(true)]
        public SimpleResponse VerifyVirtualMachine(
            string sessionToken,
            [FromBody] VerificationOperationData verificationOperationData
        )
        {
            // The response is created outside the try so that both catch blocks can fill in and
            // return the same instance.
            SimpleResponse response = new SimpleResponse();

            try
            {
                // These flags record what the lookups found, and the decision chain at the end
                // reads them. Location flags can only be set after the host was found, so a known
                // host with a server, cloud or S3 location gets code 132 or 164 rather than 125.
                bool locationServerBased = false;
                bool locationCloudBased = false;
                bool hostFound           = false;

                // Holds the result of the last service call made. When no job is queued, the
                // failure code 126 carries the result of whichever call failed: host lookup,
                // location lookup or AddJob.
                ServiceReturn retVal     = null;
                bool          success    = false;

                // Replaced by the populated job when one is built; its ID is read only when
                // success is true.
                Job job = new Job();

                // Fields are checked in this order and the first null or empty one returns at
                // once, so a body missing several fields reports only the first. A null body
                // throws here and is reported by the general catch as 128.
                if (string.IsNullOrEmpty(verificationOperationData.VirtualMachineName))
                {
                    ResponseMapper.MapFail(response, "ALTERR_REST_120");
                    return response;
                }

                if (string.IsNullOrEmpty(verificationOperationData.HypervisorVirtualMachineUuid))
                {
                    ResponseMapper.MapFail(response, "ALTERR_REST_121");
                    return response;
                }

                if (string.IsNullOrEmpty(verificationOperationData.VerificationBackupVersion))
                {
                    ResponseMapper.MapFail(response, "ALTERR_REST_122");
                    return response;
                }

                if (string.IsNullOrEmpty(verificationOperationData.VerificationLocationId))
                {
                    ResponseMapper.MapFail(response, "ALTERR_REST_123");
                    return response;
                }

                if (string.IsNullOrEmpty(verificationOperationData.VerificationLannotoHostId))
                {
                    ResponseMapper.MapFail(response, "ALTERR_REST_124");
                    return response;
                }

                // Get host
                retVal = agentService.ConfigGetHostDetailsOnly(verificationOperationData.VerificationLannotoHostId, out Host host);

                // Both a Success result and a non-null host are required; otherwise hostFound
                // stays false and the answer is 125.
                if (retVal.ReturnResult == ServiceReturnResult.Success && host != null)
                {
                    hostFound = true;

                    // Get backup location
                    retVal = agentService.ConfigGetBackupLocation(sessionToken, verificationOperationData.VerificationLocationId, out BackupLocation backupLocation);

                    // The session token is passed only to the location lookup, not to the host
                    // lookup.
                    if (retVal.ReturnResult == ServiceReturnResult.Success && backupLocation != null)
                    {
                        // Server-based, cloud and S3 locations only set a flag; no job is built
                        // for them, and the chain below answers 132 or 164.
                        if (backupLocation is ServerBackupLocation)
                        {
                            locationServerBased = true;
                        }
                        else if (backupLocation is CloudBackupLocation || backupLocation is S3BackupLocation)
                        {
                            locationCloudBased = true;
                        }
                        else
                        {
                            // For a local location the share path and credentials end up null and
                            // Directory is set to BackupFolderPath minus its first three
                            // characters, so "D:\Backups\Vm" becomes "Backups\Vm". A network
                            // location takes the whole path as its UNC path, and any other type
                            // passes through unchanged. These writes change the object returned by
                            // the lookup, which becomes VerificationLocation. A null or too-short
                            // BackupFolderPath throws and is reported as 128.
                            if (backupLocation is LocalBackupLocation castBackupLocation)
                            {
                                if (!string.IsNullOrEmpty(castBackupLocation.SharedAsPath))
                                {
                                    ((LocalBackupLocation)backupLocation).SharedAsPath = null;
                                }

                                if (castBackupLocation.SharedAsCredentials != null)
                                {
                                    ((LocalBackupLocation)backupLocation).SharedAsCredentials = null;
                                }

                                ((LocalBackupLocation)backupLocation).Directory = verificationOperationData.BackupFolderPath.Substring(3); // remove drive letter
                            }
                            else if (backupLocation is NetworkBackupLocation)
                            {
                                ((NetworkBackupLocation)backupLocation).UncPath = verificationOperationData.BackupFolderPath;
                            }

                            // Create job
                            job = new Job
                            {
                                ID = Guid.NewGuid().ToString()
                                ,
                                ClusterId = host.ClusterId
                                ,
                                HostId = host.ID
                                ,
                                VmName = verificationOperationData.VirtualMachineName
                                ,
                                VirtualMachineSystemId = verificationOperationData.HypervisorVirtualMachineUuid
                                ,
                                VirtualMachineDbId = null
                                ,
                                HostLabel = host.HostLabel
                                ,
                                HostName = host.HostName
                                ,
                                HostType = host.HostType
                                ,
                                JobType = new JobType
                                {
                                    OperationType = JobOperationType.Verification
                                }
                                ,
                                OperationTime = DateTime.Now
                                ,
                                TriggerType = TriggerType.Manual
                                ,
                                ScheduledTime = null
                            };

                            // The job has already been built with the host's cluster, id, label,
                            // name and type, a Verification operation, a manual trigger and the
                            // server's local time. The version string must match
                            // yyyy-MM-dd-HH-mm-ss exactly; otherwise ParseExact throws a
                            // FormatException, no job is added and the general catch answers 128.
                            DateTime parsedVersionTime = DateTime.ParseExact(
                                verificationOperationData.VerificationBackupVersion,
                                "yyyy-MM-dd-HH-mm-ss",
                                CultureInfo.InvariantCulture
                            );

                            // ParseExact gives an Unspecified kind here, which ToUniversalTime
                            // treats as server local time: on a server at UTC+2, 14-30-00 becomes
                            // 12:30 UTC. When the request says the version is already UTC, only
                            // the kind is set and the clock value is not shifted.
                            if (!verificationOperationData.VerificationBackupVersionIsUtc)
                            {
                                parsedVersionTime = parsedVersionTime.ToUniversalTime();
                            }
                            else
                            {
                                parsedVersionTime = DateTime.SpecifyKind(parsedVersionTime, DateTimeKind.Utc);
                            }

                            // Verification runs shallow (DeepVerification false) in a sandbox,
                            // takes its decryption key from the request rather than from
                            // configuration, and uses the latest backup version format with the
                            // location adjusted above.
                            job.OperationParameters = new VerificationParameters
                            {
                                DecryptionKey = verificationOperationData.DecryptionKey,
                                DeepVerification = false,
                                Sandbox = true,
                                LoadDecryptionKeyFromConfig = false,
                                VersionTime = parsedVersionTime,
                                VerificationLocation = backupLocation,
                                BackupVersionFormat = BackupVersionFormatMapper.LatestBackupVersionFormat,
                                CustomerId = verificationOperationData.CustomerId
                            };

                            // Only a Success result marks the job as queued; any other result
                            // stays in retVal and is reported with code 126.
                            retVal = agentService.AddJob(job);

                            if (retVal.ReturnResult == ServiceReturnResult.Success)
                            {
                                success = true;
                            }
                        }
                    }
                }

                // The order of this chain sets which code wins: location type first, then missing
                // host, then success, and the generic failure last.
                if (locationServerBased)
                {
                    ResponseMapper.MapFail(response, "ALTERR_REST_132");
                    return response;
                }
                else if (locationCloudBased)
                {
                    ResponseMapper.MapFail(response, "ALTERR_REST_164");
                    return response;
                }
                else if (!hostFound)
                {
                    ResponseMapper.MapFail(response, "ALTERR_REST_125");
                    return response;
                }
                else if (success)
                {
                    // Data carries the new job's GUID so the caller can refer to the queued job.
                    response.Data = job.ID;
                    ResponseMapper.MapSuccess(response);
                    return response;
                }
                else
                {
                    ResponseMapper.MapFail(response, "ALTERR_REST_126", retVal.ReturnResult);
                    return response;
                }
            }
            catch (AuthenticationException ex)
            {
                // Authentication failures are split from other exceptions so they get their own
                // code, 127; both kinds are traced before the failure is mapped.
                Tracer.Error("Call failed", ex, this);
                ResponseMapper.MapFail(response, "ALTERR_REST_127", ex);
                return response;
            }
            catch (Exception ex)
            {
                // Any other exception, including parse and substring failures from the steps
                // above, is answered with 128.
                Tracer.Error("Call failed", ex, this);
                ResponseMapper.MapFail(response, "ALTERR_REST_128", ex);
                return response;
            }
        }

        /// <summary>
        /// Perform sandbox restore of virtual machine
        /// </summary>
        /// <param name="sessionToken">Session token</param>
        /// <param name="restoreOperationData">Restore operation data</param>
        /// <returns>Whether the operation was successful</returns>
        [Route("instructions/perform-sandboxrestore/{sessionToken}")]
        [HttpPost]
        [JsonWebToken(true)]
        public SimpleResponse SandboxRestoreVirtualMachine(
            string sessionToken,
            [FromBody] FullTestRestoreOperationData restoreOperationData
        )
        {
            // As in verification, the response exists before the try so the catch blocks can
            // return it.
            SimpleResponse response = new SimpleResponse();

            try
            {
                // Assigned by the first host lookup after the version search, so it holds a value
                // whenever the final failure code 129 reads it.
                ServiceReturn retVal = null;
                bool success         = false;

                Job job = new Job();

                // The five required fields are checked in order; the first null or empty one
                // returns its own code, from 115 to 119.
                if (string.IsNullOrEmpty(restoreOperationData.OriginalVirtualMachineName))
                {
                    ResponseMapper.MapFail(response, "ALTERR_REST_115");
                    return response;
                }

                if (string.IsNullOrEmpty(restoreOperationData.HypervisorVirtualMachineUuid))
                {
                    ResponseMapper.MapFail(response, "ALTERR_REST_116");
                    return response;
                }

                if (string.IsNullOrEmpty(restoreOperationData.RestoreBackupVersion))
                {
                    ResponseMapper.MapFail(response, "ALTERR_REST_117");
                    return response;
                }

                if (string.IsNullOrEmpty(restoreOperationData.RestoreToLocation))
                {
                    ResponseMapper.MapFail(response, "ALTERR_REST_118");
                    return response;
                }

                if (string.IsNullOrEmpty(restoreOperationData.RestoreFromLocationId))
                {
                    ResponseMapper.MapFail(response, "ALTERR_REST_119");
                    return response;
                }

                // realmId and containingHostId are set by the version search; every path out of
                // that search without a match returns, so both hold the matched values afterwards.
                Guid   realmId = Guid.Empty;
                string containingHostId;
                RestoreAdditionalInformation info;

                // Any exception in this block, whether from the two calls, a null list or
                // indexing, is caught here and answered with 046, the same code as each explicit
                // not-found case.
                try
                {
                    // The VM list comes from this controller's own GetVirtualMachines, called with
                    // "0" as its second argument; the first entry whose hypervisor UUID equals the
                    // request's by plain string equality is used.
                    VirtualMachinesResponse resp = GetVirtualMachines(sessionToken, "0");

                    if (!resp.Success)
                    {
                        ResponseMapper.MapFail(response, "ALTERR_REST_046");
                        return response;
                    }

                    Lannoto.Contracts.Dto.Rest.VirtualMachine vm = resp.VirtualMachines?.FirstOrDefault(x => x.HypervisorVirtualMachineUuid == restoreOperationData.HypervisorVirtualMachineUuid);

                    if (vm == null)
                    {
                        ResponseMapper.MapFail(response, "ALTERR_REST_046");
                        return response;
                    }

                    // Asks for the restorable versions of that VM at the requested source
                    // location, keyed by the VM's LannotoVirtualMachineRef.
                    VirtualMachineRestoreDetailsResponse versions = GetVirtualMachineRestoreableVersions(sessionToken, vm.LannotoVirtualMachineRef, restoreOperationData.RestoreFromLocationId);

                    if (!versions.Success)
                    {
                        ResponseMapper.MapFail(response, "ALTERR_REST_046");
                        return response;
                    }

                    // Details are searched in order and the first one whose version list holds the
                    // exact requested string wins. VersionsUtc is searched when the request flags
                    // the version as UTC, Versions otherwise, so the string must be in the same
                    // time basis as that list. The version's position picks the realm id at the
                    // same position in RealmIds: a version at index 2 uses RealmIds element 2, and
                    // if RealmIds is shorter, ElementAt throws and the catch answers 046.
                    containingHostId = null;
                    foreach (VirtualMachineRestoreDetails detail in versions.VirtualMachineRestoreDetails)
                    {
                        if (restoreOperationData.RestoreBackupVersionIsUtc)
                        {
                            if (detail.VersionsUtc?.FirstOrDefault(x => x == restoreOperationData.RestoreBackupVersion) != null)
                            {
                                containingHostId = detail.LannotoHostId;

                                RealmSelector defaultSelector = detail.RealmSelectors.FirstOrDefault();

                                int versionIndex = detail.VersionsUtc.IndexOf(restoreOperationData.RestoreBackupVersion);
                                realmId = detail.RealmIds.ElementAt(versionIndex);
                                break;
                            }
                        }
                        else
                        {
                            if (detail.Versions?.FirstOrDefault(x => x == restoreOperationData.RestoreBackupVersion) != null)
                            {
                                containingHostId = detail.LannotoHostId;

                                RealmSelector defaultSelector = detail.RealmSelectors.FirstOrDefault();

                                int versionIndex = detail.Versions.IndexOf(restoreOperationData.RestoreBackupVersion);
                                realmId = detail.RealmIds.ElementAt(versionIndex);
                                break;
                            }
                        }
                    }

                    // No detail held the requested version, so there is no host to restore from.
                    if (containingHostId == null)
                    {
                        ResponseMapper.MapFail(response, "ALTERR_REST_046");
                        return response;
                    }
                }
                catch
                {
                    ResponseMapper.MapFail(response, "ALTERR_REST_046");
                    return response;
                }

                // The realm id found above travels to the job only as this object, serialized into
                // SerializedExtraInformation.
                info = new RestoreAdditionalInformation() { RealmId = realmId };

                // Get host
                retVal = agentService.ConfigGetHostDetailsOnly(containingHostId, out Host hostBackup);

                // The job is recorded against the host that holds the backup, while the host named
                // by RestoreToLannotoHostId becomes the restore target. Any failed lookup in this
                // chain leaves success false and ends in code 129.
                if (retVal.ReturnResult == ServiceReturnResult.Success && hostBackup != null)
                {
                    // Get destination host
                    retVal = agentService.ConfigGetHostDetailsOnly(restoreOperationData.RestoreToLannotoHostId, out Host hostRestoring);

                    if (retVal.ReturnResult == ServiceReturnResult.Success && hostRestoring != null)
                    {
                        // Get backup location
                        retVal = agentService.ConfigGetBackupLocation(sessionToken, restoreOperationData.RestoreFromLocationId, out BackupLocation backupLocation);

                        if (retVal.ReturnResult == ServiceReturnResult.Success && backupLocation != null)
                        {
                            // Unlike verification, server, cloud and S3 locations are accepted
                            // here; they make the job an OffsiteRestore with
                            // OffsiteRestoreParameters instead of a plain Restore.
                            bool isOffsiteRestore = backupLocation is ServerBackupLocation || backupLocation is CloudBackupLocation || backupLocation is S3BackupLocation;

                            // Local and network locations are rewritten as in verification. A
                            // server location also takes BackupFolderPath as its RealmFolderPath,
                            // and cloud and S3 locations are left as returned.
                            if (backupLocation is LocalBackupLocation castBackupLocation)
                            {
                                if (!string.IsNullOrEmpty(castBackupLocation.SharedAsPath))
                                {
                                    ((LocalBackupLocation)backupLocation).SharedAsPath = null;
                                }

                                if (castBackupLocation.SharedAsCredentials != null)
                                {
                                    ((LocalBackupLocation)backupLocation).SharedAsCredentials = null;
                                }

                                ((LocalBackupLocation)backupLocation).Directory = restoreOperationData.BackupFolderPath.Substring(3); // remove drive letter
                            }
                            else if (backupLocation is NetworkBackupLocation)
                            {
                                ((NetworkBackupLocation)backupLocation).UncPath = restoreOperationData.BackupFolderPath;
                            }
                            else if (backupLocation is ServerBackupLocation)
                            {
                                ((ServerBackupLocation)backupLocation).RealmFolderPath = restoreOperationData.BackupFolderPath;
                            }

                            // Create job
                            job = new Job
                            {
                                ID = Guid.NewGuid().ToString()
                                ,
                                CustomerId = restoreOperationData.CustomerId
                                ,
                                ClusterId = hostBackup.ClusterId
                                ,
                                HostId = hostBackup.ID
                                ,
                                VmName = restoreOperationData.OriginalVirtualMachineName
                                ,
                                VirtualMachineSystemId = restoreOperationData.HypervisorVirtualMachineUuid
                                ,
                                VirtualMachineDbId = null
                                ,
                                HostLabel = hostBackup.HostLabel
                                ,
                                HostName = hostBackup.HostName
                                ,
                                HostType = hostBackup.HostType
                                ,
                                JobType = new JobType
                                {
                                    OperationType    = isOffsiteRestore ? JobOperationType.OffsiteRestore : JobOperationType.Restore
                                    ,
                                    SubOperationType = JobSubOperationType.SandboxRestore
                                }
                                ,
                                OperationTime = DateTime.Now
                                ,
                                TriggerType = TriggerType.Manual
                                ,
                                ScheduledTime = null
                            };

                            // The same exact format is required as in verification; a mismatch
                            // throws, no job is added, and the general catch answers 131.
                            DateTime parsedVersionTime = DateTime.ParseExact(
                                restoreOperationData.RestoreBackupVersion,
                                "yyyy-MM-dd-HH-mm-ss",
                                CultureInfo.InvariantCulture
                            );

                            // Non-UTC versions are shifted from server local time to UTC; UTC
                            // versions only get their kind set.
                            if (!restoreOperationData.RestoreBackupVersionIsUtc)
                            {
                                parsedVersionTime = parsedVersionTime.ToUniversalTime();
                            }
                            else
                            {
                                parsedVersionTime = DateTime.SpecifyKind(parsedVersionTime, DateTimeKind.Utc);
                            }

                            // On Hyper-V hosts the original name is cut to 43 characters before
                            // the suffix; other host types keep the full name. A 50-character name
                            // becomes 43 + 9 ("-Sandbox-") + 16 (the timestamp) = 68 characters.
                            string rstVmName = restoreOperationData.OriginalVirtualMachineName;
                            if (job.HostType == HostType.Hyperv)
                            {
                                if (restoreOperationData.OriginalVirtualMachineName.Length > 43)
                                {
                                    rstVmName = rstVmName.Substring(0, 43);
                                }
                            }

                            // The timestamp is the UTC-converted version time at minute precision
                            // with a space between date and time, so for a non-UTC request it
                            // differs from the requested version string by the server's offset.
                            rstVmName += "-Sandbox-" + parsedVersionTime.ToString("yyyy-MM-dd HH-mm");

                            // Both parameter types receive identical values; only the class
                            // differs. The restore never overwrites, runs checksum verification,
                            // is marked as a sandbox, and uses RestoreToLocation as datastore
                            // name, main path and VHD path alike.
                            if (isOffsiteRestore)
                            {
                                job.OperationParameters = new OffsiteRestoreParameters()
                                {
                                    RestoreToHost = hostRestoring,
                                    RestoreFromLocation = backupLocation,
                                    DecryptionKey = restoreOperationData.DecryptionKey,
                                    DisableNicCard = restoreOperationData.DisableNicOnRestoredVirtualMachine,
                                    LoadDecryptionKeyFromConfig = false,
                                    Overwrite = false,
                                    OldRestoreVmName = restoreOperationData.OriginalVirtualMachineName,
                                    NewRestoreVmName = rstVmName,
                                    DataStoreName = restoreOperationData.RestoreToLocation,
                                    MainRestorePath = restoreOperationData.RestoreToLocation,
                                    VhdRestorePath = restoreOperationData.RestoreToLocation,
                                    VersionTime = parsedVersionTime,
                                    SandboxRestore = true,
                                    RestoreWithChecksumVerifications = true,
                                    BackupVersionFormat = BackupVersionFormatMapper.LatestBackupVersionFormat,
                                    SerializedExtraInformation = info.Serialize()
                                };
                            }
                            else
                            {
                                job.OperationParameters = new RestoreParameters()
                                {
                                    RestoreToHost = hostRestoring,
                                    RestoreFromLocation = backupLocation,
                                    DecryptionKey = restoreOperationData.DecryptionKey,
                                    DisableNicCard = restoreOperationData.DisableNicOnRestoredVirtualMachine,
                                    LoadDecryptionKeyFromConfig = false,
                                    Overwrite = false,
                                    OldRestoreVmName = restoreOperationData.OriginalVirtualMachineName,
                                    NewRestoreVmName = rstVmName,
                                    DataStoreName = restoreOperationData.RestoreToLocation,
                                    MainRestorePath = restoreOperationData.RestoreToLocation,
                                    VhdRestorePath = restoreOperationData.RestoreToLocation,
                                    VersionTime = parsedVersionTime,
                                    SandboxRestore = true,
                                    RestoreWithChecksumVerifications = true,
                                    BackupVersionFormat = BackupVersionFormatMapper.LatestBackupVersionFormat,
                                    SerializedExtraInformation = info.Serialize()
                                };
                            }

                            // Only a Success result marks the job as queued; otherwise retVal
                            // carries this result into code 129.
                            retVal = agentService.AddJob(job);

                            if (retVal.ReturnResult == ServiceReturnResult.Success)
                            {
                                success = true;
                            }
                        }
                    }
                }

                // Unlike verification, every failure after the version search, whether host,
                // destination host, location or AddJob, shares the single code 129 with the last
                // service result attached.
                if (success)
                {
                    response.Data = job.ID;
                    ResponseMapper.MapSuccess(response);
                    return response;
                }
                else
                {
                    ResponseMapper.MapFail(response, "ALTERR_REST_129", retVal.ReturnResult);
                    return response;
                }
            }
            catch (AuthenticationException ex)
            {
                // Authentication failures get code 130 and all other exceptions 131; both are
                // traced first.
                Tracer.Error("Call failed", ex, this);
                ResponseMapper.MapFail(response, "ALTERR_REST_130", ex);
                return response;
            }
            catch (Exception ex)
            {
                Tracer.Error("Call failed", ex, this);
                ResponseMapper.MapFail(response, "ALTERR_REST_131", ex);
                return response;
            }
        }
    }
}
