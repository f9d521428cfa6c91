/*
 * Sets up a sandbox (test) restore of one virtual machine from a chosen backup version and submits
 * it as a job, returning the new job's ID. The request's required fields are checked first. The VM
 * is then found by its hypervisor UUID, and its restoreable versions at the source location give
 * the source host and realm ID. Inside the service proxy, the source host, target host and backup
 * location are fetched before the job is built and added. The local variables fromHostId, realmId,
 * job, ret and result carry state into and out of the proxy callback.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.ServiceModel;
using System.Security.Authentication;
using System.Globalization;

using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Logging;
using Lannoto.Contracts.Data.Services;
using Lannoto.Resources.Strings;
using Lannoto.Contracts.Mappers.BackupData;
using Lannoto.Services.Agent.Proxy;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Rest.Library.Mappers;
using Lannoto.Services.Rest.Library.Interface;
using Lannoto.Services.Rest.Library.Interface.DTO;
using Lannoto.Services.Rest.Library.Interface.POST;
using Lannoto.Services.Rest.Library.Interface.Responses;

using Lannoto.Vmb.SharedContracts.Data;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Base.Security;
using Lannoto.Common.Encryption;
using System.IO;
using VirtualMachine = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine;

namespace Lannoto.Services.Rest.Library
{
    public partial class RestService : IRestService
    {
        /// <summary>
        /// The response always comes back filled in, never thrown. Missing fields or a failed
        /// lookup give fixed ALTERR_REST codes, a failed proxy step gives ALTERR_REST_129, and
        /// exceptions give ALTERR_REST_130 or ALTERR_REST_131.
        /// </summary>
        public SimpleResponse SandboxRestoreVirtualMachine(string sessionToken, FullTestRestoreOperationData restoreOperationData)
        {
            var response = new SimpleResponse();

            try
            {
                // Declared outside the inner try so the proxy callback below can read it. It is
                // only set when a matching backup version is found.
                string fromHostId; ;
                // Holds the result of whichever proxy call ran last, so the ALTERR_REST_129
                // failure carries the outcome of the step that stopped the chain.
                ServiceReturn ret = null;
                var result = false;
                // The callback replaces this instance with a fully populated Job. Because the
                // variable is captured, the outer code sees that replacement and can read job.ID
                // after OpenConnection returns.
                var job = new Job();

                // The connection is resolved before any field checks, and the proxy uses it later
                // to run the host, location and AddJob calls.
                var con = GetConnectionFromSessionToken(sessionToken);

                //check for required parameters in given object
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

                // Stays Guid.Empty only on paths that return early. Reaching the job build
                // requires versionFound, which is set in the same step that assigns realmId.
                Guid realmId = Guid.Empty;
                // Every failure in this lookup block, whether a returned failure or any exception,
                // maps to the same ALTERR_REST_046 code.
                try
                {
                    // Lists the VMs visible to this session, passing the argument "0", and matches
                    // on HypervisorVirtualMachineUuid rather than on the VM name.
                    VirtualMachinesResponse vms = GetVirtualMachines(sessionToken, "0");
                    if (!vms.Success)
                    {
                        ResponseMapper.MapFail(response, "ALTERR_REST_046");
                        return response;
                    }
                    VirtualMachine vm = vms.VirtualMachines?.FirstOrDefault(x => x.HypervisorVirtualMachineUuid == restoreOperationData.HypervisorVirtualMachineUuid);
                    if (vm == null)
                    {
                        ResponseMapper.MapFail(response, "ALTERR_REST_046");
                        return response;
                    }

                    // The restoreable versions are queried using the product's own VM reference,
                    // not the hypervisor UUID, and are scoped to the requested source location.
                    VirtualMachineRestoreDetailsResponse details = GetVirtualMachineRestoreableVersions(sessionToken, vm.LannotoVirtualMachineRef, restoreOperationData.RestoreFromLocationId);
                    if (!details.Success)
                    {
                        ResponseMapper.MapFail(response, "ALTERR_REST_046");
                        return response;
                    }

                    var vmDetails = details.VirtualMachineRestoreDetails;
                    fromHostId = null;
                    var versionFound = false;

                    // Entries are scanned in order and the first one holding the requested version
                    // wins. The RestoreBackupVersionIsUtc flag decides whether the version is
                    // compared against VersionsUtc or against Versions.
                    foreach (var vmd in vmDetails)
                    {
                        if (restoreOperationData.RestoreBackupVersionIsUtc)
                        {
                            var utcVersion = vmd.VersionsUtc?.FirstOrDefault(
                            x => x == restoreOperationData.RestoreBackupVersion);
                            if (utcVersion != null)
                            {
                                fromHostId = vmd.LannotoHostId;
                                // If RealmSelectors is null, this throws, and the catch below maps
                                // that to ALTERR_REST_046.
                                var realmSelector = vmd.RealmSelectors.FirstOrDefault();
                                int v = vmd.VersionsUtc.IndexOf(restoreOperationData.RestoreBackupVersion);
                                // RealmIds is read at the position the version has in VersionsUtc, so
                                // RealmIds and VersionsUtc are expected to be parallel lists. If the
                                // version is not in VersionsUtc, IndexOf returns -1 and ElementAt
                                // throws, which the catch below maps to ALTERR_REST_046.
                                realmId = vmd.RealmIds.ElementAt(v);
                                versionFound = true;
                                break;
                            }
                        }
                        else
                        {
                            // Local-time branch. It works the same way as the UTC branch but looks
                            // the version up in Versions, and reads RealmIds at that list's index.
                            var localVersion = vmd.Versions?.FirstOrDefault(
                            x => x == restoreOperationData.RestoreBackupVersion);
                            if (localVersion != null)
                            {
                                fromHostId = vmd.LannotoHostId;
                                var realmSelector = vmd.RealmSelectors.FirstOrDefault();
                                int v = vmd.Versions.IndexOf(restoreOperationData.RestoreBackupVersion);
                                realmId = vmd.RealmIds.ElementAt(v);
                                versionFound = true;
                                break;
                            }
                        }
                    }
                    // Reached when no entry lists the version, or when the list is empty, so that
                    // case returns the same code as a missing VM.
                    if (!versionFound)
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

                // The realm of the chosen version reaches the job only in serialized form, through
                // SerializedExtraInformation in the restore parameters.
                RestoreAdditionalInformation additionalInformation = new RestoreAdditionalInformation()
                {
                    RealmId = realmId
                };

                // Everything inside this callback runs only if each earlier step succeeded and
                // returned a non-null object. Any failure leaves result false and ret holding the
                // failing call's return.
                proxy.OpenConnection(con, serviceProxy =>
                {
                    Host fromHost;
                    // The source host comes from the backup details, not from the request. The
                    // target host is the one the caller named in RestoreToLannotoHostId.
                    ret = serviceProxy.ConfigGetHost(sessionToken, fromHostId, true, out fromHost);
                    if (ret.ReturnResult == ServiceReturnResult.Success && fromHost != null)
                    {
                        Host toHost;
                        ret = serviceProxy.ConfigGetHost(sessionToken, restoreOperationData.RestoreToLannotoHostId, true, out toHost);
                        if (ret.ReturnResult == ServiceReturnResult.Success && toHost != null)
                        {
                            // The location object fetched here is changed below and then placed in
                            // the job parameters unchanged otherwise.
                            BackupLocation fromLocation;
                            ret = serviceProxy.ConfigGetBackupLocation(sessionToken, restoreOperationData.RestoreFromLocationId, out fromLocation);
                            if (ret.ReturnResult == ServiceReturnResult.Success && fromLocation != null)
                            {
                                // Server, cloud and S3 locations make this an offsite test
                                // restore. That choice sets both the job operation type and the
                                // parameter class. Local and network locations give a plain
                                // TestRestore.
                                bool offsiteTestRestore = fromLocation is ServerBackupLocation ||
                                                          fromLocation is CloudBackupLocation ||
                                                          fromLocation is S3BackupLocation;

                                // Removes the share path and credentials from a local location and
                                // sets Directory to BackupFolderPath without its first three
                                // characters. For example, "D:\Backups\Vm1" becomes "Backups\Vm1".
                                // A path shorter than three characters makes Substring throw.
                                if (fromLocation is LocalBackupLocation)
                                {
                                    var fl = (LocalBackupLocation)fromLocation;
                                    //Strip remote access properties...
                                    if (!string.IsNullOrEmpty(fl.SharedAsPath))
                                        ((LocalBackupLocation)fromLocation).SharedAsPath = null;
                                    if (fl.SharedAsCredentials != null)
                                        ((LocalBackupLocation)fromLocation).SharedAsCredentials = null;

                                    ((LocalBackupLocation)fromLocation).Directory = restoreOperationData.BackupFolderPath.Substring(3);
                                }
                                else if (fromLocation is NetworkBackupLocation)
                                {
                                    ((NetworkBackupLocation)fromLocation).UncPath = restoreOperationData.BackupFolderPath;
                                }
                                else if (fromLocation is ServerBackupLocation)
                                {
                                    ((ServerBackupLocation)fromLocation).RealmFolderPath = restoreOperationData.BackupFolderPath;
                                }

                                // populate Job.
                                job = new Job
                                {
                                    ID = Guid.NewGuid().ToString(),
                                    CustomerId = restoreOperationData.CustomerId,
                                    ClusterId = fromHost.ClusterId,
                                    HostId = fromHost.ID,
                                    VmName = restoreOperationData.OriginalVirtualMachineName,
                                    VirtualMachineSystemId = restoreOperationData.HypervisorVirtualMachineUuid,
                                    VirtualMachineDbId = null,
                                    HostLabel = fromHost.HostLabel,
                                    HostName = fromHost.HostName,
                                    HostType = fromHost.HostType,
                                    JobType = new JobType
                                    {
                                        OperationType = offsiteTestRestore ? JobOperationType.OffsiteTestRestore : JobOperationType.TestRestore,
                                        SubOperationType = JobSubOperationType.None
                                    },
                                    OperationTime = DateTime.Now,
                                    TriggerType = TriggerType.Manual,
                                    ScheduledTime = null
                                };

                                // The version string must match yyyy-MM-dd-HH-mm-ss exactly,
                                // otherwise ParseExact throws. The parsed value has Kind
                                // Unspecified.
                                DateTime restoreDate = DateTime.ParseExact(restoreOperationData.RestoreBackupVersion, "yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture);
                                // For a local version, ToUniversalTime treats the Unspecified
                                // value as server local time and converts it. For a UTC version,
                                // only the Kind is set and the clock value is kept.
                                restoreDate = !restoreOperationData.RestoreBackupVersionIsUtc ? restoreDate.ToUniversalTime() : DateTime.SpecifyKind(restoreDate, DateTimeKind.Utc);

                                // The name is built from the converted restoreDate, so the
                                // timestamp in the sandbox name is in UTC even for a local
                                // version.
                                string sandboxVmName = restoreOperationData.OriginalVirtualMachineName; //allready validated not null or empty string
                                // Only on Hyper-V, names longer than 43 characters (90 - 47) are
                                // cut to 43. For example, a 50-character name becomes 43
                                // characters, and adding the 9-character "-Sandbox-" and the
                                // 16-character timestamp gives 68 in total.
                                if (job.HostType == HostType.Hyperv && restoreOperationData.OriginalVirtualMachineName.Length > (90 - 47))
                                {//shorten vm name to still have space for sandbox name (up to 47 chars)
                                    sandboxVmName = sandboxVmName.Substring(0, (90 - 47));
                                }
                                sandboxVmName = sandboxVmName + "-Sandbox-" + restoreDate.ToString("yyyy-MM-dd HH-mm");

                                // The two parameter types get identical values, and only the
                                // runtime type differs. The datastore, main and VHD paths all use
                                // RestoreToLocation. Overwrite is false, and the decryption key
                                // comes from the request rather than from config.
                                job.OperationParameters = offsiteTestRestore
                                 ? (BaseOperationParameters)new OffsiteRestoreParameters
                                 {
                                     RestoreToHost = toHost,
                                     RestoreFromLocation = fromLocation,
                                     DecryptionKey = restoreOperationData.DecryptionKey,
                                     DisableNicCard = restoreOperationData.DisableNicOnRestoredVirtualMachine,
                                     LoadDecryptionKeyFromConfig = false,
                                     Overwrite = false,
                                     OldRestoreVmName = restoreOperationData.OriginalVirtualMachineName,
                                     NewRestoreVmName = sandboxVmName,
                                     DataStoreName = restoreOperationData.RestoreToLocation,
                                     MainRestorePath = restoreOperationData.RestoreToLocation,
                                     VhdRestorePath = restoreOperationData.RestoreToLocation,
                                     VersionTime = restoreDate,
                                     SandboxRestore = true,
                                     RestoreWithChecksumVerifications = true,
                                     BackupVersionFormat = BackupVersionFormatMapper.LatestBackupVersionFormat,
                                     SerializedExtraInformation = additionalInformation.Serialize()
                                 }
                                : new RestoreParameters
                                {
                                    RestoreToHost = toHost,
                                    RestoreFromLocation = fromLocation,
                                    DecryptionKey = restoreOperationData.DecryptionKey,
                                    DisableNicCard = restoreOperationData.DisableNicOnRestoredVirtualMachine,
                                    LoadDecryptionKeyFromConfig = false,
                                    Overwrite = false,
                                    OldRestoreVmName = restoreOperationData.OriginalVirtualMachineName,
                                    NewRestoreVmName = sandboxVmName,
                                    DataStoreName = restoreOperationData.RestoreToLocation,
                                    MainRestorePath = restoreOperationData.RestoreToLocation,
                                    VhdRestorePath = restoreOperationData.RestoreToLocation,
                                    VersionTime = restoreDate,
                                    SandboxRestore = true,
                                    RestoreWithChecksumVerifications = true,
                                    BackupVersionFormat = BackupVersionFormatMapper.LatestBackupVersionFormat,
                                    SerializedExtraInformation = additionalInformation.Serialize()
                                };

                                // Success of AddJob is the only thing that sets result, which
                                // means the job was accepted, not that the restore has run.
                                ret = serviceProxy.AddJob(sessionToken, job);
                                if (ret.ReturnResult == ServiceReturnResult.Success) result = true;
                            }
                        }
                    }
                });
                if (result)
                {
                    // The returned ID is the GUID generated for the job above, so the caller can
                    // use it to follow the job.
                    response.Data = job.ID;
                    ResponseMapper.MapSuccess(response);
                    return response;
                }

                // Reached when the proxy chain stopped early or AddJob did not succeed.
                ResponseMapper.MapFail(response, "ALTERR_REST_129", ret.ReturnResult);
                return response;
            }
            catch (AuthenticationException ex)
            {
                Tracer.Error("Call failed", ex, this, "SandboxRestoreVirtualMachine");
                ResponseMapper.MapFail(response, "ALTERR_REST_130", ex);
                return response;
            }
            catch (Exception ex)
            {
                // Any other exception, including ones from parsing or from Substring inside the
                // callback if they propagate here, is reported as ALTERR_REST_131.
                Tracer.Error("Call failed", ex, this, "SandboxRestoreVirtualMachine");
                ResponseMapper.MapFail(response, "ALTERR_REST_131", ex);
                return response;
            }
        }
    }
}
