/*
 * Handles the REST calls that queue backup and verification work: manual backup of one or many
 * virtual machines, offsite copy, seeding a machine to a disk or network path, and verifying a
 * backup version. Most methods resolve the session token to connection details and open a proxy
 * connection whose callback does the lookups and job submission. The callback writes its outcome
 * into captured locals, and after it returns the method turns those flags into a SimpleResponse
 * through ResponseMapper with a specific error code. Each job gets a fresh GUID, a Manual trigger
 * and the current time. On success the job ID or IDs go into response.Data.
 */
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Contracts.Mappers.BackupData;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Proxy;
using Lannoto.Services.Rest.Library.Interface;
using Lannoto.Services.Rest.Library.Interface.Responses;
using Lannoto.Services.Rest.Library.Mappers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Authentication;
using System.ServiceModel;
using System.Globalization;
using Lannoto.Resources.Strings;

using Job = Lannoto.Vmb.SharedContracts.Data.Jobs.Job;
using JobType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobType;
using JobOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType;
using TriggerType = Lannoto.Vmb.SharedContracts.Data.Jobs.TriggerType;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using VerificationParameters = Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters.VerificationParameters;
using Lannoto.Vmb.SharedContracts.Data.Config;
using VirtualMachine = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine;
using SharedContractsHost = Lannoto.Vmb.SharedContracts.Data.Config.Host;
using Lannoto.Base.Drives;
using Lannoto.Contracts.Data.Hardware;
using NetworkCredential = Lannoto.Vmb.SharedContracts.Data.Config.NetworkCredential;
using Lannoto.Services.Rest.Library.Interface.POST;
using SeedToDiskData = Lannoto.Contracts.Data.Rest.SeedToDiskData;
using VerificationOperationData = Lannoto.Contracts.Data.Rest.VerificationOperationData;
using Lannoto.Services.Rest.Library.Helpers;

namespace Lannoto.Services.Rest.Library
{
    public partial class RestService : IRestService
    {
        /// <inheritdoc />
        public SimpleResponse BackupVirtualMachine(string sessionToken, string lannotoVirtualMachineRef)
        {
            // Holds the ServiceReturn of whichever proxy call ran last, so a failure response
            // carries the code of the step where the chain stopped.
            ServiceReturn result = null;
            VirtualMachine virtualMachine=null;
            var operationSuccess = false;
            // Starts as an empty job so the variable is always assigned; its ID is read only once
            // operationSuccess is true, which means the full job below was built.
            var job = new Job();

            var response = new SimpleResponse();

            try
            {
                // Resolved inside the try, so an AuthenticationException from the session lookup
                // is reported as 073 rather than the generic 043.
                var connectionDetails = GetConnectionFromSessionToken(sessionToken);

                // The callback only records outcomes in captured locals; every response decision
                // is made after it returns.
                proxy.OpenConnection(connectionDetails, serviceProxy =>
                {
                    // The lookup takes a list, so the single ref is wrapped in a one-element list
                    // and only the first returned machine is used.
                    result = serviceProxy.ConfigGetVirtualMachine(sessionToken,new List<string>(){lannotoVirtualMachineRef},out var resultList);
                    if (result.ReturnResult == ServiceReturnResult.Ok && resultList!=null)
                    {
                        virtualMachine = resultList.FirstOrDefault();
                        if (virtualMachine != null)
                        {
                            // The host record supplies the cluster, host ID, label, name and type
                            // that the job needs besides the machine's own identifiers.
                            result = serviceProxy.ConfigGetHost(sessionToken, virtualMachine.HostId, true, out var host);

                            if (result.ReturnResult == ServiceReturnResult.Ok && host != null)
                            {
                                // Builds a manual backup job: no schedule, the current local time
                                // as operation time, and backup parameters marked as a manual CDP
                                // trigger.
                                job = new Job
                                {
                                    ID = Guid.NewGuid().ToString(),
                                    ClusterId = host.ClusterId,
                                    HostId = host.ID,
                                    VmName = virtualMachine.VirtualMachineName,
                                    VirtualMachineSystemId = virtualMachine.VirtualMachineSystemId,
                                    VirtualMachineDbId = virtualMachine.ID,
                                    HostLabel = host.HostLabel,
                                    HostName = host.HostName,
                                    HostType = host.HostType,
                                    JobType = new JobType
                                    {
                                        OperationType = JobOperationType.Backup
                                    },
                                    OperationTime = DateTime.Now,
                                    TriggerType = TriggerType.Manual,
                                    ScheduledTime = null,
                                    OperationParameters = new BackupParameters
                                    {
                                        CdpBackupTriggerType = Lannoto.Vmb.SharedContracts.Data.Cdp.CdpBackupTriggerType.ManualBackup
                                    }
                                };

                                // operationSuccess becomes true only when this submission returns
                                // Ok; a failed host lookup never reaches it.
                                result = serviceProxy.AddJob(sessionToken, job);
                                if (result.ReturnResult == ServiceReturnResult.Ok)
                                {
                                    operationSuccess = true;
                                }
                            }
                        }
                    }
                });

                // Checked before success so an unknown machine gets its own code, 096; here result
                // is the machine lookup's return.
                if (virtualMachine == null)
                {
                    ResponseMapper.MapFail(response, ALTERR_REST.ALTERR_REST_096,result.ReturnResult);
                    return response;
                }
                
                if (operationSuccess)
                {
                    // The caller gets the new job's GUID, which is the handle for the queued
                    // backup.
                    response.Data = job.ID;
                    ResponseMapper.MapSuccess(response);
                    return response;
                }
                // Reached when the host lookup or AddJob failed; result carries the code of
                // whichever of the two ran last.
                ResponseMapper.MapFail(response, ALTERR_REST.ALTERR_REST_042,result.ReturnResult);
                return response;
            }
            catch (AuthenticationException ex)
            {
                Tracer.Error("Call failed", ex, this);
                // Authentication failures, including an invalid session token, get 073; all other
                // exceptions fall to the next handler and get 043.
                ResponseMapper.MapFail(response, ALTERR_REST.ALTERR_REST_073, ex);
                return response;
            }
            catch (Exception ex)
            {
                Tracer.Error("Call failed", ex, this);
                ResponseMapper.MapFail(response, ALTERR_REST.ALTERR_REST_043, ex);
                return response;
            }
        }

        /// <inheritdoc />
        public SimpleResponse BackupVirtualMachines(string sessionToken, BatchOperationData batchOperationData)
        {
            // Shared across loop iterations, so after the loop it holds the return of the last
            // call made for any machine, or of AddJobList.
            ServiceReturn result = null;
            VirtualMachine virtualMachine = null;
            var operationSuccess = false;
            // Jobs are only collected here and submitted together in one call after the loop, not
            // one by one.
            var jobList = new List<Job>();
            var oneOrMoreJobsCouldNotBeAdded = false;

            var response = new SimpleResponse();

            try
            {
                var connectionDetails = GetConnectionFromSessionToken(sessionToken);

                proxy.OpenConnection(connectionDetails, serviceProxy =>
                {
                    foreach (var lannotoVmRef in batchOperationData.LannotoVirtualMachineRefs)
                    {
                        // Each ref gets its own lookup, so one bad ref does not stop the others
                        // from being looked up.
                        result = serviceProxy.ConfigGetVirtualMachine(sessionToken, new List<string>() {lannotoVmRef}, out var resultList);
                        // A lookup that returns Ok with a null or empty result sets no flag and
                        // adds no job; only non-Ok returns and failed host lookups mark the batch
                        // as incomplete.
                        if (result.ReturnResult == ServiceReturnResult.Ok && resultList != null)
                        {
                            virtualMachine = resultList.FirstOrDefault();
                            if (virtualMachine != null)
                            {
                                result = serviceProxy.ConfigGetHost(sessionToken, virtualMachine.HostId, true, out var host);

                                if (result.ReturnResult == ServiceReturnResult.Ok && host != null)
                                {
                                    Job job = new Job
                                    {
                                        ID = Guid.NewGuid().ToString(),
                                        ClusterId = host.ClusterId,
                                        HostId = host.ID,
                                        VmName = virtualMachine.VirtualMachineName,
                                        VirtualMachineSystemId = virtualMachine.VirtualMachineSystemId,
                                        VirtualMachineDbId = virtualMachine.ID,
                                        HostLabel = host.HostLabel,
                                        HostName = host.HostName,
                                        HostType = host.HostType,
                                        JobType = new JobType
                                        {
                                            OperationType = JobOperationType.Backup
                                        },
                                        OperationTime = DateTime.Now,
                                        TriggerType = TriggerType.Manual,
                                        ScheduledTime = null,
                                        OperationParameters = new BackupParameters
                                        {
                                            CdpBackupTriggerType = Lannoto.Vmb.SharedContracts.Data.Cdp.CdpBackupTriggerType.ManualBackup

                                        }
                                    };

                                    // The job is only kept here; nothing is submitted for any
                                    // machine until every ref has been processed.
                                    jobList.Add(job);
                                }
                                else
                                {
                                    // This marks the batch as incomplete, so AddJobList below
                                    // does not run.
                                    oneOrMoreJobsCouldNotBeAdded = true;
                                }
                            }
                        }
                        else
                        {
                            oneOrMoreJobsCouldNotBeAdded = true;
                        }
                    }

                    // AddJobList runs only when no machine was skipped by a failed lookup.
                    if (!oneOrMoreJobsCouldNotBeAdded)
                    {
                        // Submitting the whole list in one call makes the batch all or nothing
                        // from this side: either every built job is sent together or none is.
                        result = serviceProxy.AddJobList(sessionToken, jobList);
                        if (result.ReturnResult == ServiceReturnResult.Ok)
                        {
                            operationSuccess = true;
                        }
                    }
                });

                // Empty when no job could be built. With no refs at all the loop does not run,
                // AddJobList is called with an empty list, and this check then reports 142 with
                // that call's code.
                if (!jobList.Any())
                {
                    ResponseMapper.MapFail(response, ALTERR_REST.ALTERR_REST_142, result.ReturnResult);
                    return response;
                }


                if (operationSuccess)
                {
                    // Job IDs are joined with commas in input order; two machines give for example
                    // "id1,id2".
                    response.Data = string.Join(",",jobList.Select(x => x.ID).ToArray());
                    ResponseMapper.MapSuccess(response);
                    return response;
                }

                // Covers a partly built batch that was never submitted, and a submitted batch that
                // AddJobList rejected; no IDs are returned in either case.
                ResponseMapper.MapFail(response, ALTERR_REST.ALTERR_REST_042, result.ReturnResult);
                return response;
            }
            catch (AuthenticationException ex)
            {
                Tracer.Error("Call failed", ex, this);
                ResponseMapper.MapFail(response, ALTERR_REST.ALTERR_REST_073, ex);
                return response;
            }
            catch (Exception ex)
            {
                Tracer.Error("Call failed", ex, this);
                ResponseMapper.MapFail(response, ALTERR_REST.ALTERR_REST_043, ex);
                return response;
            }
        }

        /// <inheritdoc />
        public SimpleResponse OffsiteCopyVirtualMachine(string sessionToken, string lannotoVirtualMachineRef)
        {
            // Wraps the single ref in an array so single and batch offsite copies go through the
            // same overload.
            return OffsiteCopyVirtualMachines(sessionToken,new[] { lannotoVirtualMachineRef });
        }

        /// <inheritdoc />
        public SimpleResponse OffsiteCopyVirtualMachines(string sessionToken, BatchOperationData batchOperationData)
        {
            // Unpacks the refs from the batch body and passes them to the same overload as the
            // single-machine call.
            return OffsiteCopyVirtualMachines(sessionToken,batchOperationData.LannotoVirtualMachineRefs);
        }

        /// <summary>
        /// Turns the request path into a backup location, checks that it exists, and hands it to
        /// SeedVirtualMachine as an offsite-copy override. It has no try/catch, so exceptions from
        /// the session lookup, the proxy or the size conversions reach the caller.
        /// </summary>
        public SimpleResponse SeedToDiskVirtualMachine(string sessionToken, string lannotoVirtualMachineRef,
            SeedToDiskData seedToDiskData)
        {
            bool testConnectionSuccessful;

            var response = new SimpleResponse();

            // An empty path fails with 101 before any drive or service is contacted.
            if (string.IsNullOrEmpty(seedToDiskData.Path))
            {
                ResponseMapper.MapFail(response, ALTERR_REST.ALTERR_REST_101);
                return response;
            }

            // Stays null when no logical drive matches the path, which leads to 102 below.
            BackupLocation bl = null;

            // Check location existence
            if (seedToDiskData.Path.StartsWith(@"\"))
            {
                // Network UNC path
                bl = new NetworkBackupLocation
                {
                    UncPath = seedToDiskData.Path,
                    Credential = new NetworkCredential(string.Empty, seedToDiskData.Username, seedToDiskData.Password, seedToDiskData.Domain),
                };

                // Assigned before the callback because only the callback can set it true; any
                // non-Ok status or unavailable location leaves it false and gives 133.
                testConnectionSuccessful = false;

                var connectionDetails = GetConnectionFromSessionToken(sessionToken);

                proxy.OpenConnection(connectionDetails, serviceProxy =>
                {
                    var serviceReturn = serviceProxy.GetBackupLocationStatus(sessionToken, null, bl, out var ret);
                    // Both conditions are needed: the call must succeed and the reported status
                    // must be Available.
                    if (serviceReturn.ReturnResult == ServiceReturnResult.Ok && ret.BackupLocationAvailablity == Contracts.Data.LocationManagement.BackupLocationAvailablityStatus.Available)
                    {
                        testConnectionSuccessful = true;
                    }
                });

                if (!testConnectionSuccessful)
                {
                    ResponseMapper.MapFail(response, ALTERR_REST.ALTERR_REST_133);
                    return response;
                }
            }
            else
            {
                // Logical drive path
                var logicalDrives = LocalDrives.GetLogicalDrivesSync();

                // The first drive whose DeviceId is a case-insensitive prefix of the path wins,
                // and the loop stops there.
                foreach (var driveInfo in logicalDrives)
                {
                    if (seedToDiskData.Path.StartsWith(driveInfo.DeviceId, StringComparison.OrdinalIgnoreCase))
                    {
                        Tracer.Info("Logical Drive found", this, nameof(SeedToDiskVirtualMachine));

                        // Directory is the path after the DeviceId without its leading backslash:
                        // for a DeviceId of D: and path D:\Seeds\vm1 it becomes Seeds\vm1. If no
                        // backslash follows, the whole path is kept. Empty size strings become 0;
                        // a non-numeric one makes Convert.ToInt64 throw.
                        bl = new LocalBackupLocation
                        {
                            DeviceId = driveInfo.DeviceId,
                            Directory = seedToDiskData.Path.Substring(driveInfo.DeviceId.Length).StartsWith("\\") ? seedToDiskData.Path.Substring(driveInfo.DeviceId.Length + 1) : seedToDiskData.Path,
                            FileSystem = driveInfo.FileSystem,
                            DriveTypeId = driveInfo.DriveTypeId,
                            Size = string.IsNullOrEmpty(driveInfo.Size)
                                ? 0
                                : Convert.ToInt64(driveInfo.Size),
                            FreeSpace = string.IsNullOrEmpty(driveInfo.FreeSpace)
                                ? 0
                                : Convert.ToInt64(driveInfo.FreeSpace),
                            Name = driveInfo.Name,
                            VolumeSerialNumber = driveInfo.VolumeSerialNumber,
                            VolumeName = driveInfo.VolumeName,
                            Description = seedToDiskData.Path,
                            ConnectedToHost = null
                        };

                        Tracer.Info("Local backup location built from logical drive", this, nameof(SeedToDiskVirtualMachine));
                        break;
                    }
                }
            }

            // Only the local branch can leave this null, because the network branch always builds
            // a location or has already returned.
            if (bl == null)
            {
                ResponseMapper.MapFail(response, ALTERR_REST.ALTERR_REST_102);
                return response;
            }

            // SeedToDisk marks the offsite copy as a seed, and the override sends it to the
            // location built above instead of the configured offsite target.
            return SeedVirtualMachine(sessionToken, lannotoVirtualMachineRef, new OffsiteCopyParameters
            {
                SeedToDisk = true,
                OffsiteLocationOverride = bl
            });
        }

        /// <summary>
        /// Validates the request, resolves the host and the stored backup location, rejects server
        /// and cloud locations, points local or network locations at the requested folder, and
        /// queues a sandboxed verification job for the given backup version.
        /// </summary>
        public SimpleResponse VerifyVirtualMachine(string sessionToken,VerificationOperationData verificationOperationData)
        {
            ServiceReturn result = null;
            var hostFound = false;
            var serverBackupLocationFound = false;
            var cloudBackupLocationFound = false;
            var operationSuccess = false;
            var job = new Job();

            var response = new SimpleResponse();

            try
            {
                // Runs before field validation, so an invalid session is reported as 127 even when
                // the body is also incomplete.
                var connectionDetails = GetConnectionFromSessionToken(sessionToken);

                // Required fields are checked in a fixed order and only the first missing one is
                // reported: name 120, hypervisor UUID 121, version 122, location 123, host 124.
                if (string.IsNullOrEmpty(verificationOperationData.VirtualMachineName))
                {
                    ResponseMapper.MapFail(response, ALTERR_REST.ALTERR_REST_120);
                    return response;
                }

                if (string.IsNullOrEmpty(verificationOperationData.HypervisorVirtualMachineUuid))
                {
                    ResponseMapper.MapFail(response, ALTERR_REST.ALTERR_REST_121);
                    return response;
                }

                if (string.IsNullOrEmpty(verificationOperationData.VerificationBackupVersion))
                {
                    ResponseMapper.MapFail(response, ALTERR_REST.ALTERR_REST_122);
                    return response;
                }

                if (string.IsNullOrEmpty(verificationOperationData.VerificationLocationId))
                {
                    ResponseMapper.MapFail(response, ALTERR_REST.ALTERR_REST_123);
                    return response;
                }

                if (string.IsNullOrEmpty(verificationOperationData.VerificationLannotoHostId))
                {
                    ResponseMapper.MapFail(response, ALTERR_REST.ALTERR_REST_124);
                    return response;
                }

                proxy.OpenConnection(connectionDetails, serviceProxy =>
                {
                    // The host comes from the request's host ID, not from a stored machine record,
                    // because the machine being verified is identified only by name and UUID.
                    result = serviceProxy.ConfigGetHost(sessionToken, verificationOperationData.VerificationLannotoHostId, true, out var host);

                    if (result.ReturnResult == ServiceReturnResult.Ok && host != null)
                    {
                        // Set as soon as the host is found, so a later failure in the location
                        // lookup or job submission ends in 126 rather than 125.
                        hostFound = true;

                        // The stored location supplies the type and settings; its path is then
                        // replaced below with the folder from the request.
                        result = serviceProxy.ConfigGetBackupLocation(sessionToken, verificationOperationData.VerificationLocationId, out var verificationLocation);

                        if (result.ReturnResult == ServiceReturnResult.Ok && verificationLocation != null)
                        {
                            // Server location overrides are not supported
                            if (verificationLocation is ServerBackupLocation)
                            {
                                serverBackupLocationFound = true;
                                // return leaves only the lambda; the flag is turned into 132 after
                                // OpenConnection returns.
                                return;
                            }

                            // Cloud location overrides are not supported
                            if (verificationLocation is S3BackupLocation || verificationLocation is CloudBackupLocation)
                            {
                                // Both S3 and generic cloud locations set the same flag and give
                                // 164.
                                cloudBackupLocationFound = true;
                                return;
                            }

                            // The share path and share credentials are cleared so the local
                            // location is used only through its drive and directory.
                            if (verificationLocation is LocalBackupLocation l)
                            {
                                if (!string.IsNullOrEmpty(l.SharedAsPath))
                                {
                                    l.SharedAsPath = null;
                                }

                                if (l.SharedAsCredentials != null)
                                {
                                    l.SharedAsCredentials = null;
                                }

                                // Drops the first three characters, which for a path like
                                // E:\Backups\vm leaves Backups\vm. BackupFolderPath is not checked
                                // above, so a string shorter than three characters throws and ends
                                // in 128.
                                l.Directory = verificationOperationData.BackupFolderPath.Substring(3);
                            }
                            else if (verificationLocation is NetworkBackupLocation n)
                            {
                                // Network locations take the whole request folder as their UNC
                                // path; any other location type is used as stored.
                                n.UncPath = verificationOperationData.BackupFolderPath;
                            }

                            // VirtualMachineDbId is null because the machine is identified by the
                            // request's name and hypervisor UUID, not by a stored record.
                            job = new Job
                            {
                                ID = Guid.NewGuid().ToString(),
                                ClusterId = host.ClusterId,
                                HostId = host.ID,
                                VmName = verificationOperationData.VirtualMachineName,
                                VirtualMachineSystemId = verificationOperationData.HypervisorVirtualMachineUuid,
                                VirtualMachineDbId = null,
                                HostLabel = host.HostLabel,
                                HostName = host.HostName,
                                HostType = host.HostType,
                                JobType = new JobType
                                {
                                    OperationType = JobOperationType.Verification
                                },
                                OperationTime = DateTime.Now,
                                TriggerType = TriggerType.Manual,
                                ScheduledTime = null
                            };

                            // The version must match the exact hyphen-separated pattern of
                            // four-digit year, month, day, hour, minute and second; any other
                            // shape throws a FormatException, reported as 128.
                            var verificationVersionDateTime = DateTime.ParseExact(verificationOperationData.VerificationBackupVersion, "yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture);
                            // ParseExact returns an unspecified kind. If the flag is set, the
                            // clock value is only marked as UTC; otherwise it is treated as local
                            // time and converted to UTC.
                            verificationVersionDateTime = verificationOperationData.VerificationBackupVersionIsUtc ? DateTime.SpecifyKind(verificationVersionDateTime, DateTimeKind.Utc) : verificationVersionDateTime.ToUniversalTime();

                            // The key comes from the request and is not loaded from config; the
                            // verification runs sandboxed, not deep, against the adjusted location
                            // and the latest backup version format.
                            job.OperationParameters = new VerificationParameters
                            {
                                DecryptionKey = verificationOperationData.DecryptionKey,
                                DeepVerification = false,
                                Sandbox = true,
                                LoadDecryptionKeyFromConfig = false,
                                VersionTime = verificationVersionDateTime,
                                VerificationLocation = verificationLocation,
                                BackupVersionFormat = BackupVersionFormatMapper.LatestBackupVersionFormat,
                                CustomerId = verificationOperationData.CustomerId
                            };

                            // operationSuccess is set only here; the server and cloud branches
                            // return from the lambda before reaching this submission.
                            result = serviceProxy.AddJob(sessionToken, job);
                            if (result.ReturnResult == ServiceReturnResult.Ok)
                            {
                                operationSuccess = true;
                            }
                        }
                    }
                });

                // The unsupported location types are checked first; they can only be set after the
                // host was found, so they never hide a missing host.
                if (serverBackupLocationFound)
                {
                    ResponseMapper.MapFail(response, ALTERR_REST.ALTERR_REST_132);
                    return response;
                }

                if (cloudBackupLocationFound)
                {
                    ResponseMapper.MapFail(response, ALTERR_REST.ALTERR_REST_164);
                    return response;
                }

                // The host lookup failed or returned no host, so no location lookup or job
                // submission was tried.
                if (!hostFound)
                {
                    ResponseMapper.MapFail(response, ALTERR_REST.ALTERR_REST_125);
                    return response;
                }

                if (operationSuccess)
                {
                    // Returns the queued verification job's GUID.
                    response.Data = job.ID;
                    ResponseMapper.MapSuccess(response);
                    return response;
                }
                // Reached when the location lookup failed or the job was rejected; result holds
                // the code of the last call that ran.
                ResponseMapper.MapFail(response,ALTERR_REST.ALTERR_REST_126,result.ReturnResult);
                return response;
            }
            catch (AuthenticationException ex)
            {
                Tracer.Error("Call failed", ex, this);
                // These codes, 127 and 128, differ from the ones the backup methods use for the
                // same two kinds of exception.
                ResponseMapper.MapFail(response, ALTERR_REST.ALTERR_REST_127, ex);
                return response;
            }
            catch (Exception ex)
            {
                Tracer.Error("Call failed", ex, this);
                // Also catches parse, substring and other runtime failures raised inside the
                // callback, reported as 128.
                ResponseMapper.MapFail(response, ALTERR_REST.ALTERR_REST_128, ex);
                return response;
            }
        }
    }
}
