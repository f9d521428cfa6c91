/*
 * Hosts the offsite server's WCF REST endpoint. Clients open a session with StartSession, which
 * returns a session id and a JWT, and then call job, retention, restore and replication methods
 * that each begin with Authorize, matching the caller's JWT subject against the session id.
 * Sessions live in a static, lock-guarded dictionary, and the JWT key, encoder and decoder are
 * static fields set by the constructor, so the constructor must run before Authenticate or
 * Authorize can succeed. Job calls build a Job from the caller's account and backup location and
 * pass it to the job manager, while replication calls forward to a replication target and some
 * poll it for up to three minutes. Errors are caught in each method and returned as responses
 * carrying ALTERR error codes rather than as faults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Security;
using Lannoto.AosV7.Wcf.Service.Interfaces;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.DataTransfer.Tubes;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.JsonWebToken;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Data.Config;
using Lannoto.Contracts.OffsiteServer.Data.Replication;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Interfaces.Config;
using Lannoto.Contracts.OffsiteServer.Service;
using Lannoto.Contracts.OffsiteServer.Service.Data.Dto;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication;
using Lannoto.Contracts.OffsiteServer.Service.Interfaces;
using Lannoto.Provider.Deduplication.Utils;
using Lannoto.Providers.Replication.Helpers;
using Lannoto.Providers.Replication.Providers.Target.Base;
using Lannoto.Services.OffsiteServer.Library.JsonWebToken;
using Lannoto.Services.OffsiteServer.Library.Mappers;
using Lannoto.Services.OffsiteServer.Library.Security;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective;
using Lannoto.Vmb.SharedContracts.Interfaces.BackupData;
using Lannoto.Common.Utils;
using Lannoto.Common.Encryption;
using Lannoto.Obs.SharedContracts;
using Lannoto.Obs.SharedContracts.Service.Data.PostArguments;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using Lannoto.Providers.Replication.Contracts;
using Lannoto.Store.Buses;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.DataTransfer;
using Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup;
using Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using TokenPayload = Lannoto.Services.OffsiteServer.Library.JsonWebToken.TokenPayload;
using SessionDetails = Lannoto.Obs.SharedContracts.Service.Data.PostArguments.SessionDetails;
using JobDetails = Lannoto.Obs.SharedContracts.Service.Data.PostArguments.JobDetails;
using Instruction = Lannoto.Obs.SharedContracts.Service.Data.PostArguments.Instruction;
using BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation;
using Host = Lannoto.Vmb.SharedContracts.Data.Config.Host;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;
using LocalBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.LocalBackupLocation;
using LocationType = Lannoto.Vmb.SharedContracts.Data.Config.LocationType;
using VirtualMachine = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine;
using Lannoto.Base.Utilities.Registry;

namespace Lannoto.Services.OffsiteServer.Library.ServicesImplementation.Rest
{
    /// <summary>
    /// One instance serves every call, and WCF lets those calls run concurrently on it, which is
    /// why SessionList is only read or written under a lock. MaxItemsInObjectGraph caps how many
    /// objects WCF will serialize in one message.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple,
        MaxItemsInObjectGraph = 656360)]
    public class OffsiteServerRestService : IOffsiteServerService,
        IOffsiteServerRestReplicationControl,
        IOffsiteServerRestService
    {
        #region private members

        /// <summary>
        /// Maps each session id to the SessionDetails passed to StartSession. It is static, so
        /// every instance shares it and it starts empty in each process. Every access locks on the
        /// dictionary itself.
        /// </summary>
        private static readonly Dictionary<string, SessionDetails> SessionList = new Dictionary<string, SessionDetails>();

        /// <summary>
        /// The single source of the job manager, config and replication units of work, environment
        /// providers and logger that every method uses.
        /// </summary>
        private readonly IOffsiteServerProviderFactory providerFactory;
        private readonly ILogProvider logProvider;
        /// <summary>
        /// Passed as the third TokenPayload argument when StartSession issues a JWT.
        /// </summary>
        private const int JwtTokenExpireAfterDays = 31;
        /// <summary>
        /// Random key generated in the constructor and shared by tokenEncoder and tokenDecoder.
        /// Because it is static, building another instance replaces it, after which JWTs issued
        /// under the previous key no longer decode.
        /// </summary>
        private static string encryptionKey;
        private static TokenEncoder tokenEncoder;
        private static TokenDecoder tokenDecoder;
        /// <summary>
        /// Copied into every StartBusTransferResponse as its TcpPort.
        /// </summary>
        private readonly int busPort;
        /// <summary>
        /// Arguments to Membership.GeneratePassword: the key is 37 characters long, with at least
        /// 10 of them non-alphanumeric.
        /// </summary>
        private const int EncryptionKeyPasswordLength = 37;
        private const int EncryptionKeyPasswordNonAlphaNumKeys = 10;
        /// <summary>
        /// Read from the HKLM registry in the constructor. When that value is missing or empty, a
        /// new GUID is generated and written back.
        /// </summary>
        private string offsiteWorkerId;
        #endregion

        #region implementation of IOffsiteServerService

        /// <summary>
        /// Authorizes the caller and asks the job manager to start a bus transfer for the session.
        /// It then overwrites the response's TcpPort with busPort, so the client is told to connect
        /// to this service's configured port.
        /// </summary>
        public StartBusTransferResponse StartBusTransfer(string sessionId)
        {
            try
            {
                Authorize(sessionId);
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    "Starting bus transfer for Session ID: " + sessionId);
                var startBusTransferResponse = providerFactory.JobManager.StartBusTransfer(sessionId);
                startBusTransferResponse.TcpPort = busPort;
                return startBusTransferResponse;
            }
            catch (Exception e)
            {
                // Any failure, an authorization failure included, is returned as
                // ALTERR_AOSSERVICE_001, with the exception message kept in ErrorMessage.
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Failed to start bus transfer", e);
                var errorCode = "ALTERR_AOSSERVICE_001";
                return new StartBusTransferResponse
                {
                    ErrorCode = errorCode,
                    ErrorMessage = e.Message,
                    ExceptionInfo = ExceptionHelpers.CreateExInfoFromErrorCode(errorCode)
                };
            }
        }

        /// <summary>
        /// Stores each retention policy for the caller. VM policies must arrive with no CustomerId,
        /// and the service fills in the caller's own account ID, so each stored VM policy is tied
        /// to the calling account. Policies for other entity types are upserted unchanged.
        /// </summary>
        public BaseResponse UpdateRetentionPolicies(string sessionId, List<EntityRetentionPolicy> retentionPolicies)
        {
            try
            {
                Authorize(sessionId);
                var session = GetSession(sessionId);
                using (var configUow = providerFactory.ConfigProvider.GetConfigUow())
                {
                    // Looked up once, on the first VM policy, and reused for the rest. It stays
                    // null when the list contains no VM policies.
                    string firstUserId = null;
                    foreach (var retentionPolicy in retentionPolicies)
                    {
                        if (retentionPolicy.Entity.EntityType == EntityIdentifier.EntityTypes.VirtualMachine)
                        {
                            var vmIdentifier = (VirtualMachineIdentifier) retentionPolicy.Entity;
                            // A VM policy that already names a customer throws before SaveChanges
                            // is reached, so nothing from this request is saved.
                            if (vmIdentifier.CustomerId != null)
                                throw new InvalidOperationException("Unexpected customer ID");
                            if (firstUserId == null)
                                firstUserId = configUow.UserAccounts
                                    .GetByUsername(session.AccountDetails.Username, true).ID;
                            vmIdentifier.CustomerId = firstUserId;
                        }

                        Tracer.Info("Setting retention policy", retentionPolicy, this, "UpdateRetentionPolicies");
                        configUow.EntityRetentionPolicies.Upsert(retentionPolicy);
                    }

                    // All upserts are committed together here. An empty list saves nothing; a null
                    // list throws and is returned as ALTERR_AOSSERVICE_013.
                    configUow.SaveChanges();
                }

                return new BaseResponse();
            }
            catch (Exception e)
            {
                Tracer.Error("Could not upsert retention policies for Session ID: " + sessionId, e, this,
                    "UpdateRetentionPolicies");
                var errorCode = "ALTERR_AOSSERVICE_013";
                return new BaseResponse
                {
                    ErrorCode = errorCode,
                    ErrorMessage = e.Message,
                    ExceptionInfo = ExceptionHelpers.CreateExInfoFromErrorCode(errorCode)
                };
            }
        }

        /// <summary>
        /// Returns the store service's installation ID converted to a string. Failures are returned
        /// as ALTERR_AOSSERVICE_032.
        /// </summary>
        public InstallationIdResponse GetInstallationId(string sessionId)
        {
            try
            {
                Authorize(sessionId);
                var response = providerFactory.StoreServiceProvider.GetStoreServiceDetails();
                return new InstallationIdResponse
                {
                    InstallationId = response.InstallationId.ToString()
                };
            }
            catch (Exception e)
            {
                Tracer.Error("Failed to get installation ID, Session ID: " + sessionId, e, this, "GetInstallationId");
                var errorCode = "ALTERR_AOSSERVICE_032";
                return new InstallationIdResponse
                {
                    ErrorCode = errorCode,
                    ErrorMessage = e.Message,
                    ExceptionInfo = ExceptionHelpers.CreateExInfoFromErrorCode(errorCode)
                };
            }
        }

        /// <summary>
        /// Builds a Job for the session and hands it to the job manager. Without a pending job, it
        /// reads the caller's account and backup location from config, binds the request's entity
        /// to that account and builds operation parameters for the JobOperationType. Any exception,
        /// including an unsupported operation type, is returned as ALTERR_AOSSERVICE_006; success
        /// returns an empty StartJobResponse.
        /// </summary>
        public StartJobResponse StartJob(string sessionId, bool async, JobDetails jobDetails)
        {
            try
            {
                //If pending job, it will take priority and new job details is ignored
                Authorize(sessionId);
                var session = GetSession(sessionId);

                if (session.PendingJob == null)
                {
                    // customerId and customerBackupLocation describe the account whose backups the
                    // job reads or writes. The variables ending in Target are only filled for
                    // ReplicationImport.
                    var customerDisplayName = string.Empty;
                    string customerId;
                    string customerIdTarget = string.Empty;
                    string customerDisplayNameTarget = string.Empty;
                    BackupLocation customerTargetBackupLocation = null;
                    BackupLocation customerBackupLocation;
                    // Config lookups happen in a short unit of work that is disposed before the
                    // job is built, so later steps only use the values copied out here.
                    using (var configUow = providerFactory.ConfigProvider.GetConfigUow(true))
                    {
                        var customerIdByAccountName =
                            configUow.UserAccounts.GetByUsername(session.AccountDetails.Username, true);
                        customerBackupLocation = configUow.UserAccountLocations.GetBackupLocation(customerIdByAccountName.ID);
                        customerId = customerIdByAccountName.ID;
                        customerDisplayName = customerIdByAccountName.DisplayName;
                        // For ReplicationImport the roles swap. The calling account becomes the
                        // replication target, and the account named in
                        // OffisteSourceBackupLocationUser becomes the source whose ID, name and
                        // backup location the job uses. The out argument of GetBackupLocation
                        // fills customerTargetBackupLocation for that source account.
                        if (jobDetails.JobType.OperationType == JobOperationType.ReplicationImport)
                        {
                            customerIdTarget = customerId;
                            customerDisplayNameTarget = customerDisplayName;
                            var customerIdByAccountNameSource =
                                configUow.UserAccounts.GetByUsername(
                                    jobDetails.SecondaryTargetReplicationImportParameters
                                        .OffisteSourceBackupLocationUser, true);

                            customerBackupLocation =
                                configUow.UserAccountLocations.GetBackupLocation(customerIdByAccountNameSource.ID,
                                    out customerTargetBackupLocation);
                            customerId = customerIdByAccountNameSource.ID;
                            customerDisplayName = customerIdByAccountNameSource.DisplayName;
                        }
                    }

                    // The entity's CustomerId must be empty or already equal the resolved
                    // customerId, and it is then set to customerId. For example, a VM identifier
                    // with a null CustomerId gets customerId, while one naming a different ID
                    // throws InvalidOperationException. Other entity types pass through unchanged.
                    if (jobDetails.Entity != null)
                    {
                        var msg = "Customer ID should null or empty";
                        switch (jobDetails.Entity.EntityType)
                        {
                            case EntityIdentifier.EntityTypes.VirtualMachine:
                                var vmi = (VirtualMachineIdentifier) jobDetails.Entity;
                                var strCustomerId = vmi.CustomerId;
                                if (!string.IsNullOrEmpty(strCustomerId) &&
                                    !string.Equals(strCustomerId, customerId))
                                {
                                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), msg);
                                    throw new InvalidOperationException(msg);
                                }

                                vmi.CustomerId = customerId;
                                break;
                            case EntityIdentifier.EntityTypes.PhysicalMachine:
                                var pmi = (PhysicalMachineIdentifier) jobDetails.Entity;
                                var pmiCustomerId = pmi.CustomerId;
                                if (!string.IsNullOrEmpty(pmiCustomerId) &&
                                    !string.Equals(pmiCustomerId, customerId))
                                {
                                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), msg);
                                    throw new InvalidOperationException(msg);
                                }

                                pmi.CustomerId = customerId;

                                // VmName is taken from the machine ID up to its first dot. For
                                // example, "srv01.corp.local" gives "srv01". An ID with no dot, or
                                // one that is null or whitespace, is used as it stands.
                                if (!string.IsNullOrWhiteSpace(pmi.MachineId) &&
                                    pmi.MachineId.Contains("."))
                                    jobDetails.VmName = pmi.MachineId.Split('.')[0];
                                else jobDetails.VmName = pmi.MachineId;

                                break;
                        }
                    }

                    // Copies the request fields. CustomerDisplayName is the resolved account's
                    // name, which for ReplicationImport is the source account's.
                    var pendingJob = new Job
                    {
                        ID = jobDetails.Id,
                        VmName = jobDetails.VmName,
                        VirtualMachineDbId = jobDetails.VirtualMachineDbId,
                        HostId = jobDetails.HostId,
                        HostLabel = jobDetails.HostLabel,
                        HostType = jobDetails.HostType,
                        HostName = jobDetails.HostName,
                        JobType = jobDetails.JobType,
                        StoreAuthToken = jobDetails.StoreAuthToken,
                        CustomerDisplayName = customerDisplayName,
                        ReplicationHostId = jobDetails.ReplicationHostId, 
                        Entity = jobDetails.Entity
                    };

                    // Each supported operation gets its own parameter object. Any other
                    // OperationType throws NotSupportedException, which the outer catch returns as
                    // ALTERR_AOSSERVICE_006.
                    switch (pendingJob.JobType.OperationType)
                    {
                        // Copies SecondaryTargetBackupParameters and points the copy at the
                        // caller's backup location.
                        case JobOperationType.OffsiteCopy:
                            pendingJob.OperationParameters = new OffsiteCopyParameters()
                            {
                                PartialTargetRealmSelector = jobDetails.SecondaryTargetBackupParameters
                                    .PartialTargetRealmSelector,
                                ResetFlag = jobDetails.SecondaryTargetBackupParameters.ResetFlag,
                                ResetFlags = jobDetails.SecondaryTargetBackupParameters.ResetFlags,
                                TargetBackupLocation = customerBackupLocation,
                                LatestBackupHistory = jobDetails.SecondaryTargetBackupParameters.LatestBackupHistory,
                                LatestCustomFileEntry =
                                    jobDetails.SecondaryTargetBackupParameters.LatestCustomFileEntry,
                                EcHash = jobDetails.SecondaryTargetBackupParameters.EcHash,
                                DedupEnabled = jobDetails.SecondaryTargetBackupParameters.DedupEnabled,
                                SeedingThreshold = jobDetails.SecondaryTargetBackupParameters.SeedingThreshold,
                                ResetCorruptionDetail =
                                    jobDetails.SecondaryTargetBackupParameters.ResetCorruptionDetail,
                                RetentionPolicySettings =
                                    jobDetails.SecondaryTargetBackupParameters.RetentionPolicySettings
                            };
                            break;
                        // Restores from the caller's backup location. OldRestoreVmName takes the
                        // VmName resolved above, so for a physical machine it is the prefix of the
                        // machine ID.
                        case JobOperationType.OffsiteRestore:
                            pendingJob.OperationParameters = new OffsiteRestoreParameters()
                            {
                                RestoreFromLocation = customerBackupLocation,
                                VersionTime = jobDetails.SecondaryTargetRestoreParameters.RestoreTimestamp,
                                NewRestoreVmName = jobDetails.SecondaryTargetRestoreParameters.RestoredVmName,
                                OldRestoreVmName = pendingJob.VmName,
                                SandboxRestore = jobDetails.SecondaryTargetRestoreParameters.SandboxRestore,
                                RealmId = jobDetails.SecondaryTargetRestoreParameters.RealmId,
                                SerializedExtraInformation = jobDetails.SecondaryTargetRestoreParameters.SerializedExtraInformation
                            };

                            var offsiteRestoreParameters = (OffsiteRestoreParameters) pendingJob.OperationParameters;

                            //Operation `retrospective`
                            pendingJob.OperationRetrospective = new OffsiteRestoreRetrospective()
                            {
                                OriginalHost = new Host()
                                {
                                    ID = pendingJob.HostId, HostName = pendingJob.HostName,
                                    HostLabel = pendingJob.HostLabel, HostType = pendingJob.HostType,
                                    ClusterId = pendingJob.ClusterId
                                },
                                RestoredFromLocation = customerBackupLocation,
                                RestoredAsVirtualMachine = new VirtualMachine()
                                {
                                    VirtualMachineName =
                                        offsiteRestoreParameters.NewRestoreVmName
                                },
                                UserName = session.AccountDetails.Username,
                                RestoreToHost = new Host()
                                {
                                    HostLabel = jobDetails.SecondaryTargetRestoreParameters.RestoreToHostLabel,
                                    HostName = jobDetails.SecondaryTargetRestoreParameters.RestoreToHostName
                                }
                            };
                            break;
                        // Builds one RetentionSettings entry per retention key from every stored
                        // entity policy.
                        case JobOperationType.RetentionCleanup:

                            var groupedVmBackupSettings = new Dictionary<string, RetentionSettings>();
                            var backupHealthMonitorEnabled = false;
                            using (var configUow = providerFactory.ConfigProvider.GetConfigUow(true))
                            {
                                // Missing data verification settings count as disabled.
                                backupHealthMonitorEnabled = configUow.DataVerificationSettings.Get()?.DataVerificationSettingEnabled ??
                                                             false;
                                
                                var entityRetentionPolicies = configUow.EntityRetentionPolicies.Get();
                                foreach (var entityRetentionPolicy in entityRetentionPolicies)
                                {
                                    var retentionKey =
                                        Contracts.Helpers.RetentionHelper.GetRetentionKey(entityRetentionPolicy.Entity);
                                    // Only positive RetentionDays are kept, and the first policy
                                    // seen for a key wins. For example, policies for one key with
                                    // 0, 30 and 14 days, in that order, give a single entry of 30
                                    // days; a key whose only policy has 0 days gets no entry.
                                    if (entityRetentionPolicy.RetentionDays > 0 &&
                                        !groupedVmBackupSettings.ContainsKey(retentionKey))
                                        groupedVmBackupSettings.Add(retentionKey,
                                            new RetentionSettings
                                            {
                                                Archive = new Archive
                                                    {ArchiveType = ArchiveType.FilesNotArchived},
                                                BackupDaysToKeep = entityRetentionPolicy.RetentionDays
                                            });
                                }
                            }
                            pendingJob.OperationParameters = new RetentionCleanupParameters()
                            {
                                CleanupLocationIsDriveRotation = false,
                                CleanupLocation = customerBackupLocation,
                                RootFolderName = "VMB9",
                                VmsRetentionSettings = groupedVmBackupSettings,
                                BackupHealthMonitorEnabled = backupHealthMonitorEnabled,
                            };
                            break;
                        // The source location and the target customer come from the config block
                        // above: the named account is the source, and the calling account is the
                        // target.
                        case JobOperationType.ReplicationImport:
                            pendingJob.OperationParameters = new OffsiteReplicationImportParameters()
                            {
                                PartialTargetRealmSelector = jobDetails.SecondaryTargetReplicationImportParameters
                                    .PartialTargetRealmSelector,
                                TargetBackupLocation = customerTargetBackupLocation,
                                SourceBackupLocation = customerBackupLocation,
                                EcHash = jobDetails.SecondaryTargetReplicationImportParameters.EcHash,
                                DedupEnabled = jobDetails.SecondaryTargetReplicationImportParameters.DedupEnabled,
                                ReplicationTargetCustomerDisplayName = customerDisplayNameTarget,
                                ReplicationTargetCustomerId = customerIdTarget,
                                ReplicationTargetCustomerAccountName = session.AccountDetails.Username,
                                Key = jobDetails.SecondaryTargetReplicationImportParameters.Key
                            };
                            break;
                        // CutoffOverrides are copied, with every entry's CustomerId replaced by
                        // the caller's resolved customerId.
                        case JobOperationType.FreeSpaceWizard:
                            pendingJob.OperationParameters = new FreeSpaceWizardParameters()
                            {
                                BackupLocation = customerBackupLocation,
                                RootFolderName = "VMB9",
                                CutoffOverrides = ProcessRetentionParameters(
                                    jobDetails.SecondaryTargetFreeSpaceWizardParameters.CutoffOverrides, customerId),
                                IsPrimaryBackupLocation = false
                            };
                            break;
                        default:
                            throw new NotSupportedException();
                    }

                    // AddJob failures are logged here and rethrown to the outer catch, which
                    // returns them as ALTERR_AOSSERVICE_006.
                    try
                    {
                        providerFactory.JobManager.AddJob(sessionId, async, pendingJob, session.ClientProtocolVersion);
                        session.PendingJob = null;
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                            "Sent Job ID " + sessionId + " to Job Manager");
                    }
                    catch (Exception e)
                    {
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                            "Could not start Job ID: " + jobDetails.Id + " for Session ID: " + sessionId, e);
                        throw;
                    }
                }
                else
                {
                    // Sends the job already stored on the session; jobDetails is only used in log
                    // text.
                    try
                    {
                        providerFactory.JobManager.AddJob(sessionId, async, session.PendingJob, session.ClientProtocolVersion);
                        // PendingJob is cleared only after AddJob returns, so a failed send leaves
                        // the pending job on the session for the next StartJob call.
                        session.PendingJob = null;
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                            "Sent Job ID " + sessionId + " to Job Manager");
                    }
                    catch (Exception e)
                    {
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                            "Could not start Job ID: " + jobDetails.Id + " for Session ID: " + sessionId, e);
                        throw;
                    }
                }
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    "Could not start Job ID: " + jobDetails.Id + " for Session ID: " + sessionId, e);
                var errorCode = "ALTERR_AOSSERVICE_006";
                return new StartJobResponse
                {
                    ErrorCode = errorCode,
                    ErrorMessage = e.Message,
                    ExceptionInfo = ExceptionHelpers.CreateExInfoFromErrorCode(errorCode)
                };
            }

            // Reached only when AddJob succeeded.
            return new StartJobResponse();
        }

        /// <summary>
        /// Returns a new array holding a copy of each entry with its CustomerId replaced by
        /// customerId; the input entries are left untouched. An empty array gives an empty array,
        /// and a null array makes Select throw ArgumentNullException.
        /// </summary>
        private static RetentionParameters[] ProcessRetentionParameters(RetentionParameters[] parameters,
            string customerId)
        {
            return parameters.Select(p => new RetentionParameters
            {
                CustomerId = customerId,
                ClusterId = p.ClusterId,
                DeleteOlderThan = p.DeleteOlderThan,
                Host = p.Host,
                VirtualMachine = p.VirtualMachine,
                BackupLocation = p.BackupLocation,
                VmBackupFolderPath = p.VmBackupFolderPath,
                IsPrimaryLocation = p.IsPrimaryLocation,
                DeleteFolder = p.DeleteFolder,
                VersionFormat = p.VersionFormat,
                ShrinkDataFiles = p.ShrinkDataFiles
            }).ToArray();
        }

        /// <summary>
        /// Forwards the instruction to the job manager for this session's job. Failures are
        /// returned as ALTERR_AOSSERVICE_007.
        /// </summary>
        public InstructionResponse SendInstructionToJob(string sessionId, bool async, Instruction instruction)
        {
            try
            {
                Authorize(sessionId);
                return providerFactory.JobManager.SendInstruction(sessionId, async, instruction);
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    "Could not send instruction to Job for SessionID: " + sessionId, e);
                var errorCode = "ALTERR_AOSSERVICE_007";
                return new InstructionResponse
                {
                    ErrorCode = errorCode,
                    ErrorMessage = e.Message,
                    ExceptionInfo = ExceptionHelpers.CreateExInfoFromErrorCode(errorCode)
                };
            }
        }

        /// <summary>
        /// Returns the job manager's status for the session's job, or ALTERR_AOSSERVICE_008 on any
        /// exception.
        /// </summary>
        public JobStatusResponse GetJobStatus(string sessionId)
        {
            try
            {
                Authorize(sessionId);
                return providerFactory.JobManager.GetJobStatus(sessionId);
            }
            catch (Exception e)
            {
                var errorCode = "ALTERR_AOSSERVICE_008";
                return new JobStatusResponse
                {
                    ErrorCode = errorCode,
                    ErrorMessage = e.Message,
                    ExceptionInfo = ExceptionHelpers.CreateExInfoFromErrorCode(errorCode)
                };
            }
        }

        /// <summary>
        /// Asks the job manager to end the session's job and returns its result. Failures are
        /// returned as ALTERR_AOSSERVICE_009.
        /// </summary>
        public JobResultResponse EndJob(string sessionId, bool async)
        {
            try
            {
                Authorize(sessionId);
                return providerFactory.JobManager.EndJob(sessionId, async);
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    "Could not End Job for SessionID: " + sessionId, e);
                var errorCode = "ALTERR_AOSSERVICE_009";
                return new JobResultResponse
                {
                    ErrorCode = errorCode,
                    ErrorMessage = e.Message,
                    ExceptionInfo = ExceptionHelpers.CreateExInfoFromErrorCode(errorCode)
                };
            }
        }

        #endregion

        #region ctor 

        /// <summary>
        /// Sets up the shared static state: the worker ID, then the token key, encoder and decoder.
        /// It then seeds default data verification settings, attaches the replication event
        /// handlers and creates the default local replication host. Failures while seeding settings
        /// or creating the host are logged, and construction still completes.
        /// </summary>
        public OffsiteServerRestService(IOffsiteServerProviderFactory providerFactory, int busPort)
        {
            this.providerFactory = providerFactory;
            logProvider = providerFactory.DefaultLogger;
            this.busPort = busPort;

            // Logs the factory product version and the current OBS and VMB protocol versions
            // between banner lines.
            var mb = MethodBase.GetCurrentMethod();
            logProvider.Trace(this, mb, "***********************************************");
            logProvider.Trace(this, mb, "");
            logProvider.Trace(this, mb, "");
            logProvider.Trace(this, mb, "FACTORY PRODUCT VERSION: " + providerFactory.ProductVersion);
            logProvider.Trace(this, mb,
                $"OBS PROTOCOL VERSION:    {ServiceVersions.Current.Obs}");
            logProvider.Trace(this, mb, $"VMB PROTOCOL VERSION:   {ServiceVersions.Current.Vmb}");
            logProvider.Trace(this, mb, "");
            logProvider.Trace(this, mb, "");
            logProvider.Trace(this, mb, "***********************************************");

            offsiteWorkerId = RegistryUtilities.GetHklmRegistryKey("SOFTWARE\\Vellarel\\VellarelBackup\\OffsiteWorkerDetails", "offsiteWorkerId", logProvider);
            // When the value is empty or missing, a new GUID is generated and persisted, so later
            // starts reuse the same ID.
            if (string.IsNullOrEmpty(offsiteWorkerId))
            {
                offsiteWorkerId = Guid.NewGuid().ToString();
                RegistryUtilities.SetHklmRegistryKey("SOFTWARE\\Vellarel\\VellarelBackup\\OffsiteWorkerDetails", "offsiteWorkerId", offsiteWorkerId, logProvider);
            }

            // The key is not persisted, so after a restart earlier JWTs fail to decode, just as
            // SessionList starts empty.
            encryptionKey = Membership.GeneratePassword(EncryptionKeyPasswordLength, EncryptionKeyPasswordNonAlphaNumKeys);
            tokenEncoder = new TokenEncoder(encryptionKey);
            tokenDecoder = new TokenDecoder(encryptionKey);
            try
            {
                // Default settings are written only when none exist, so an existing setting, even
                // a disabled one, is never overwritten. UpdateWorkerDetails runs only in that
                // case, after the save.
                using (var configUow = providerFactory.ConfigProvider.GetConfigUow())
                {
                    //set default data verification setting to new installation only.
                    if (configUow.DataVerificationSettings.Get()==null)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Data verification settings not found. Creating default settings");
                        var defaultDataVerificationSetting = new Contracts.Data.Config.DataVerificationSetting()
                        {
                            DataVerificationSettingEnabled = true,
                        };
                        configUow.DataVerificationSettings.Set(defaultDataVerificationSetting);
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Default data verification settings created");
                        configUow.SaveChanges();

                        providerFactory.JobManager.UpdateWorkerDetails();
                    }
                    
                }
            }
            catch (Exception e)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Could not set default data verification settings", e);
            }
            
            // Attaches the housekeeping handlers to the replication target's session start and end
            // events.
            SetupReplicationEventHandlers();
            SetupDefaultHost();
        }

        /// <summary>
        /// Registers this machine as a local replication host when replication is supported here
        /// and no such host is stored yet. The steps are: check OS support, skip if the address is
        /// already stored, confirm Hyper-V answers, pick the cluster, create the cluster and host,
        /// link each user with a local backup location to the host by default, then record the host
        /// ID in replication history. Any exception is logged and swallowed.
        /// </summary>
        private void SetupDefaultHost()
        {
            try
            {
                // Uses the overload without a session, which checks only the operating system and
                // not any account's backup location.
                var replicationHostDetailsResponse = ReplicationGetServerHostDetails();
                if (replicationHostDetailsResponse.ReplicationSupported)
                {
                    using (var configUow = providerFactory.ConfigProvider.GetConfigUow(true))
                    {
                        // A host already stored under the same address means this setup has run
                        // before.
                        if (configUow.ReplicationHosts.Exists(replicationHostDetailsResponse.HostAddress))
                        {
                            return;
                        }

                    }

                    var methodName = MethodBase.GetCurrentMethod().Name;
                    ClusterDei hostCluster = null;

                    // A failing GetHost is taken to mean the server is not running on Hyper-V, and
                    // setup stops before anything is created.
                    try
                    {
                        providerFactory.GetHyperVLocalHostEnvironmentProvider().GetHost(
                            replicationHostDetailsResponse.HostAddress, string.Empty, null, null, null);
                    }
                    catch
                    {
                        logProvider.Trace(methodName, "OBS not running ON Hyper-V");
                        return;
                    }

                    // Only a WSFC cluster keeps its type, address and name. No cluster, any other
                    // cluster type, or a failed lookup all give a standalone cluster.
                    try
                    {
                        HostCluster cluster =
                            providerFactory.GetHyperVLocalHostEnvironmentProvider().GetCluster(null);
                        if (cluster != null && cluster.ClusterType == ClusterType.Wsfc)
                        {
                            hostCluster = new ClusterDei
                            {
                                ClusterType = cluster.ClusterType, ClusterAddress = cluster.ClusterAddress,
                                ClusterName = cluster.ClusterName
                            };
                        }
                        else
                        {
                            hostCluster = new ClusterDei {ClusterType = ClusterType.Standalone};
                        }
                    }
                    catch
                    {
                        hostCluster = new ClusterDei {ClusterType = ClusterType.Standalone};
                    }

                    logProvider.Trace(methodName, "Creating new local Host");
                    string replicationHostDeiId;
                    // The cluster, host, backup locations and account links are all committed by
                    // the single SaveChanges below.
                    using (var configUow = providerFactory.ConfigProvider.GetConfigUow())
                    {
                        configUow.Clusters.Create(hostCluster);

                        var replicationHostDei = new ReplicationHostDei
                        {
                            Cluster = hostCluster,
                            HostAddress = replicationHostDetailsResponse.HostAddress,
                            HostName = replicationHostDetailsResponse.HostName,
                            HostLabel = replicationHostDetailsResponse.DisplayName,
                            HostOperatingSystemType = replicationHostDetailsResponse.HostOperatingSystemType,
                            HostType = replicationHostDetailsResponse.HostType
                        };

                        configUow.ReplicationHosts.Create(replicationHostDei);
                        // The ID is read after Create and used for the replication history update,
                        // after this unit of work is disposed.
                        replicationHostDeiId = replicationHostDei.Id;
                        logProvider.Trace(methodName, "Host Created with id " + replicationHostDeiId);

                        // Only accounts that have a backup location are visited, and only those
                        // with a local location are changed.
                        foreach (var user in configUow.UserAccounts.Get(true).Where(u => configUow.UserAccountLocations.GetBackupLocation(u.ID) != null))
                        {
                            var backupLocation = configUow.UserAccountLocations.GetBackupLocation(user.ID);
                            if (backupLocation.LocationType == LocationType.Local)
                            {
                                // The same LocalBackupLocation object is created twice under two
                                // new IDs. The first ID becomes the BackupLocationFk of the
                                // default account-host link; the second becomes the account's
                                // replication backup location through
                                // ChangeReplicationBackupLocationFromUserAccount.
                                var backupLocationId = Guid.NewGuid().ToString();
                                var backupLocationRepId = Guid.NewGuid().ToString();
                                var localBackupLocation = (LocalBackupLocation) backupLocation;
                                localBackupLocation.ID = backupLocationId;
                                configUow.BackupLocations.Create(localBackupLocation);
                                localBackupLocation.ID = backupLocationRepId;
                                configUow.BackupLocations.Create(localBackupLocation);

                                configUow.AccountHostLinks.Link(new AccountHostLink()
                                {
                                    AccountId = user.ID,
                                    ReplicatonHostId = replicationHostDei.Id,
                                    BackupLocationFk = backupLocationId,
                                    IsDefault = true
                                });
                                configUow.UserAccountLocations.ChangeReplicationBackupLocationFromUserAccount(user.ID,
                                    backupLocationRepId);
                            }
                        }

                        configUow.SaveChanges();
                    }

                    logProvider.Trace(methodName, "UpSerting Current Replicated History");
                    // Writes the new host ID into replication history in a separate unit of work,
                    // after the config changes have been saved.
                    using (var replicationUow = providerFactory.ReplicationSummaryProvider.GetReplicationUow())
                    {
                        replicationUow.Replication.UpsertAosReplicationHostId(replicationHostDeiId);
                        replicationUow.SaveChanges();
                    }

                    logProvider.Trace(methodName, "UpSerted Current Replicated History");
                }
            }
            catch (Exception e)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Could not set default host", e);
            }
        }

        #endregion

        #region IOffsiteServerRestReplicationControl Implementation

        /// <summary>
        /// Resolved through ReplicationTargetManager.GetInstance on every access rather than kept
        /// in a field.
        /// </summary>
        private IReplicationTarget replicationTarget => ReplicationTargetManager.GetInstance(providerFactory);

        private IReplicationJobHouseKeepingMethods replicationJobHouseKeeping =>
            providerFactory.ReplicationJobHouseKeepingMethods;

        /// <summary>
        /// Called once, from the constructor.
        /// </summary>
        private void SetupReplicationEventHandlers()
        {
            replicationTarget.OnSessionStarted += ReplicationTarget_OnSessionStarted;
            replicationTarget.OnSessionEnded += ReplicationTarget_OnSessionEnded;
        }

        /// <summary>
        /// Marks the replication job complete on a thread-pool task, so the event raiser does not
        /// wait for that work. An exception inside the task is not observed here.
        /// </summary>
        private void ReplicationTarget_OnSessionEnded(object sender, ReplicationSessionEventArgs e)
        {
            Task.Factory.StartNew(() =>
            {
                replicationJobHouseKeeping.MarkReplicationJobAsComplete(e);
            });
        }

        /// <summary>
        /// Records the new replication job on a thread-pool task, the same way the end handler
        /// does.
        /// </summary>
        private void ReplicationTarget_OnSessionStarted(object sender, ReplicationSessionEventArgs e)
        {
            Task.Factory.StartNew(() =>
            {
                replicationJobHouseKeeping.InsertReplicationJob(e);
            });
        }

        /// <summary>
        /// Looks up the caller's customer, host details and backup location for the requested
        /// replication host, then starts a replication session on the target. VMware hosts use the
        /// overload that also takes HostDetails. ThrowIfError raises errors from the target's
        /// response, and the catch folds them back into that same response object.
        /// </summary>
        public ReplicationStartSessionResponse StartReplicationSession(string sessionId,
            StartReplicationSessionDetails startReplicationSessionDetails)
        {
            var mb = MethodBase.GetCurrentMethod();
            ReplicationStartSessionResponse replicationStartSessionResponse = null;
            try
            {
                Authorize(sessionId);
                var session = GetSession(sessionId);
                var locationDetails = ReplicationAosHelper.GetReplicationLocationDetailsByAccountName(session.AccountDetails.Username, startReplicationSessionDetails.ReplicationHostId, startReplicationSessionDetails.HostType, providerFactory.ConfigProvider, logProvider);

                if (startReplicationSessionDetails.HostType == HostType.Vmware)
                {
                    replicationStartSessionResponse = replicationTarget.StartSession(locationDetails.CustomerId,
                        session.AccountDetails.Username, locationDetails.CustomerDisplayName,
                        locationDetails.HostDetails, locationDetails.BackupLocation, startReplicationSessionDetails);
                }
                else
                {
                    replicationStartSessionResponse = replicationTarget.StartSession(locationDetails.CustomerId,
                        session.AccountDetails.Username, locationDetails.CustomerDisplayName,
                        locationDetails.BackupLocation, startReplicationSessionDetails);
                }
                replicationStartSessionResponse.ThrowIfError();
            }
            catch (Exception e)
            {
                logProvider.Trace(this, mb,
                    "Could not start replication session for Session Id: " + sessionId, e);
                // A blank code is first replaced by the exception message, and any code not
                // starting with ALTERR then becomes ALTERR_AOSSERVICE_020. For example, a target
                // code "ALTERR_X" is kept, and an authorization failure gives
                // ALTERR_AOSSERVICE_011. A plain "Timeout" exception gives ALTERR_AOSSERVICE_020
                // with "Timeout" as the message.
                if (replicationStartSessionResponse == null)
                    replicationStartSessionResponse = new ReplicationStartSessionResponse();
                if (string.IsNullOrWhiteSpace(replicationStartSessionResponse.ErrorCode))
                    replicationStartSessionResponse.ErrorCode = e.Message;
                if (!replicationStartSessionResponse.ErrorCode.StartsWith("ALTERR",
                        StringComparison.OrdinalIgnoreCase))
                    replicationStartSessionResponse.ErrorCode = "ALTERR_AOSSERVICE_020";
                if (string.IsNullOrWhiteSpace(replicationStartSessionResponse.ErrorMessage))
                    replicationStartSessionResponse.ErrorMessage = e.Message;
            }

            // Both the success path and the error path log the final code and message, printing
            // null as <null>.
            logProvider.Trace(this, mb,
                "Response error code:    " + (replicationStartSessionResponse.ErrorCode ?? "<null>"));
            logProvider.Trace(this, mb,
                "Response error message: " + (replicationStartSessionResponse.ErrorMessage ?? "<null>"));
            return replicationStartSessionResponse;
        }

        /// <summary>
        /// Returns the target's destroy response as it is. Like the other replication methods, the
        /// catch uses an exception message that starts with ALTERR as the ErrorCode, so
        /// authorization failures surface as ALTERR_AOSSERVICE_011, while other failures get
        /// ALTERR_AOSSERVICE_031.
        /// </summary>
        public ReplicationDestroyResponse DestroyReplicationFolder(string sessionId, Guid replicationSessionId, bool abort)
        {
            try
            {
                Authorize(sessionId);
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Start destroying");
                return replicationTarget.Destroy(replicationSessionId, abort);
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    "Could not destroy to replication Session Id: " + sessionId, e);
                return new ReplicationDestroyResponse()
                {
                    ErrorCode =  e.Message.StartsWith("ALTERR", StringComparison.OrdinalIgnoreCase) ? e.Message : "ALTERR_AOSSERVICE_031",
                    ErrorMessage = e.Message
                };
            }
        }

        /// <summary>
        /// Passes the version's file descriptors, timestamp, flags, restore extra information and
        /// configuration to the target. An error in the returned response is raised by ThrowIfError
        /// and comes back as a new response carrying only the code and message.
        /// </summary>
        public ReplicationAddVersionResponse AddReplicationVersion(string sessionId, Guid replicationSessionId,
            AddReplicationVersionDetails versionDetails)
        {
            try
            {
                Authorize(sessionId);
                var replicationAddVersionResponse = replicationTarget.AddVersion(replicationSessionId,
                    versionDetails.FileDescriptors, versionDetails.VersionTimeStamp, versionDetails.IsMilestone,
                    versionDetails.IsApplicationConsistent, versionDetails.GuestOsRestoreExtraInfo, versionDetails.ConfigurationVersion,versionDetails.VmConfiguration);

                replicationAddVersionResponse.ThrowIfError();
                return replicationAddVersionResponse;
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    "Could not add version to replication Session Id: " + sessionId, e);
                return new ReplicationAddVersionResponse()
                {
                    ErrorCode = e.Message.StartsWith("ALTERR",StringComparison.OrdinalIgnoreCase) ? e.Message: "ALTERR_AOSSERVICE_021",
                    ErrorMessage = e.Message
                    
                };
            }
        }

        /// <summary>
        /// Polls EndSession every five seconds, for up to three minutes, until the target reports a
        /// failure or an ended session. On the iteration that ends the loop, the file uploader
        /// session is closed with the success flag before any error is thrown, so it is closed on
        /// failure too. If the deadline passes first, the last response is returned as it is.
        /// </summary>
        public ReplicationEndSessionResponse ReplicationSessionEnded(string sessionId, Guid replicationSessionId,
            ReplicationSessionEndedDetails sessionEndedDetails)
        {
            try
            {
                Authorize(sessionId);

                ReplicationEndSessionResponse replicationEndSessionResponse = null;

                var deadline = new Lannoto.Base.Utilities.Deadline(TimeSpan.FromMinutes(3));
                while (!deadline.Expired)
                {
                    replicationEndSessionResponse =
                        replicationTarget.EndSession(replicationSessionId, sessionEndedDetails.SessionEndedType,
                            sessionEndedDetails.ErrorCode, sessionEndedDetails.ErrorMessage);
                    // Ended means the call failed or the session is over. For example, Success
                    // false with Status WaitingCompleteAcknowledgement still counts as ended.
                    var ended = !replicationEndSessionResponse.Success || replicationEndSessionResponse.IsSessionEnded;
                    if (ended)
                    {
                        providerFactory.ReplicationTargetFileUploader.EndFileSession(sessionId,
                            replicationEndSessionResponse.Success);
                    }

                    // While the status is WaitingCompleteAcknowledgement, errors are not raised,
                    // so a failed response in that status is returned after the file session
                    // closes. In any other status an error throws to the catch, which marks the
                    // result Failed.
                    if (replicationEndSessionResponse.Status !=
                        ReplicationSessionStatus.WaitingCompleteAcknowledgement)
                        replicationEndSessionResponse.ThrowIfError();

                    if (ended)
                        break;
                    deadline.SleepAtMost(TimeSpan.FromSeconds(5));
                }

                return replicationEndSessionResponse;
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    "poll end replication with Session Id failed: " + sessionId, e);
                // This error response also sets Status to Failed, which the other replication
                // error responses do not.
                return new ReplicationEndSessionResponse()
                {
                    ErrorCode = e.Message.StartsWith("ALTERR", StringComparison.OrdinalIgnoreCase) ? e.Message : "ALTERR_AOSSERVICE_022",
                    ErrorMessage = e.Message,
                    Status = ReplicationSessionStatus.Failed
                };
            }
        }

        /// <summary>
        /// Polls PerformRollback every five seconds, for up to three minutes, until
        /// RollbackInProgress is false. An error response at any poll ends the loop through
        /// ThrowIfError and is returned as ALTERR_AOSSERVICE_023, unless its message starts with
        /// ALTERR. On timeout the last in-progress response is returned.
        /// </summary>
        public ReplicationPerformRollbackResponse ReplicationRollback(string sessionId, Guid replicationSessionId,
            bool abort)
        {
            try
            {
                Authorize(sessionId);
                ReplicationPerformRollbackResponse replicationPerformRollbackResponse = null;

                var deadline = new Lannoto.Base.Utilities.Deadline(TimeSpan.FromMinutes(3));
                while (!deadline.Expired)
                {
                    replicationPerformRollbackResponse = replicationTarget.PerformRollback(replicationSessionId, abort);
                    replicationPerformRollbackResponse.ThrowIfError();
                    if (!replicationPerformRollbackResponse.RollbackInProgress)
                    {
                        break;
                    }

                    deadline.SleepAtMost(TimeSpan.FromSeconds(5));
                }

                return replicationPerformRollbackResponse;
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    "Replication rollback failed for Session Id: " + sessionId, e);
                return new ReplicationPerformRollbackResponse()
                {
                    ErrorCode = e.Message.StartsWith("ALTERR", StringComparison.OrdinalIgnoreCase) ? e.Message : "ALTERR_AOSSERVICE_023",
                    ErrorMessage = e.Message

                };
            }
        }

        /// <summary>
        /// Keeps the replication session alive on the target. Failures whose message does not start
        /// with ALTERR are returned as ALTERR_AOSSERVICE_024.
        /// </summary>
        public BaseResponse ReplicationKeepAlive(string sessionId, Guid replicationSessionId)
        {
            try
            {
                Authorize(sessionId);
                var baseResponse = replicationTarget.Keepalive(replicationSessionId);

                baseResponse.ThrowIfError();
                return baseResponse;
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Could set keep alive for: " + sessionId, e);
                return new BaseResponse()
                {
                    ErrorCode = e.Message.StartsWith("ALTERR", StringComparison.OrdinalIgnoreCase) ? e.Message : "ALTERR_AOSSERVICE_024",
                    ErrorMessage = e.Message
                };
            }
        }

        /// <summary>
        /// Repeats Attach with the same arguments every five seconds, for up to three minutes,
        /// until Attached is true, and returns the last response on timeout. The deadline check
        /// inside the loop breaks before sleeping once time is up.
        /// </summary>
        public ReplicationAttachResponse ReplicationAttach(string sessionId, Guid replicationSessionId, DateTime versionToAttach, string newVmName, bool abort)
        {
            try
            {
                Authorize(sessionId);
                var deadline = new Lannoto.Base.Utilities.Deadline(TimeSpan.FromMinutes(3));
                ReplicationAttachResponse replicationAttachResponse = null;
                while (!deadline.Expired)
                {
                    replicationAttachResponse = replicationTarget.Attach(replicationSessionId, versionToAttach,
                        newVmName, abort);
                    replicationAttachResponse.ThrowIfError();
                    if (replicationAttachResponse.Attached || deadline.Expired)
                    {
                        break;

                    }

                    deadline.SleepAtMost(TimeSpan.FromSeconds(5));
                }

                return replicationAttachResponse;
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    "Replication attach failed for Session Id: " + sessionId, e);
                return new ReplicationAttachResponse()
                {
                    ErrorCode = e.Message.StartsWith("ALTERR", StringComparison.OrdinalIgnoreCase) ? e.Message : "ALTERR_AOSSERVICE_025",
                    ErrorMessage = e.Message
                    
                };
            }
        }

        /// <summary>
        /// Repeats Detach until Detached is true or three minutes pass. discard inverts both delete
        /// flags: discard true sends deleteVm and deleteFiles as false, and discard false sends
        /// both as true. Failures whose message does not start with ALTERR are returned as
        /// ALTERR_AOSSERVICE_026.
        /// </summary>
        public ReplicationDetachResponse ReplicationDetach(string sessionId, Guid replicationSessionId, bool discard, bool abort)
        {
            try
            {
                Authorize(sessionId);

                var deadline = new Lannoto.Base.Utilities.Deadline(TimeSpan.FromMinutes(3));
                ReplicationDetachResponse replicationDetachResponse = null;
                while (!deadline.Expired)
                {
                    var deleteVm = !discard;
                    var deleteFiles = !discard;
                    replicationDetachResponse = replicationTarget.Detach(replicationSessionId, deleteVm, deleteFiles, abort);
                    replicationDetachResponse.ThrowIfError();
                    if (replicationDetachResponse.Detached || deadline.Expired)
                    {
                        break;
                    }

                    deadline.SleepAtMost(TimeSpan.FromSeconds(5));

                }

                return replicationDetachResponse;
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    "Replication attach failed for Session Id: " + sessionId, e);
                return new ReplicationDetachResponse()
                {
                    ErrorCode = e.Message.StartsWith("ALTERR", StringComparison.OrdinalIgnoreCase) ? e.Message : "ALTERR_AOSSERVICE_026",
                    ErrorMessage = e.Message
                };
            }
        }

        /// <summary>
        /// Host check without a session, used by SetupDefaultHost during construction; the host is
        /// always addressed as LOCALHOST.
        /// </summary>
        private ReplicationGetHostDetailsResponse ReplicationGetServerHostDetails()
        {
            try
            {
                var osType = providerFactory.AgentEnvironmentProvider.GetOperatingSystem();
                var hostName = providerFactory.GetHyperVLocalHostEnvironmentProvider()
                    .GetHostName(new HostBase() {HostAddress = "LOCALHOST"});
                // Replication counts as supported when the operating system enum's numeric value
                // is 13 to 16 inclusive, while the host type is HyperV for 12 to 16. For example,
                // 12 gives a HyperV host without replication support, and 17 gives an Unknown,
                // unsupported host.
                var replicationOsSupported = (int) osType >= 13 && (int) osType <= 16;
                var hostType = (int) osType >= 12 && (int) osType <= 16 ? HostType.HyperV : HostType.Unknown;
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"Host Os Type supported: {replicationOsSupported}");

                return new ReplicationGetHostDetailsResponse(hostName, "LOCALHOST", hostName, hostType, osType,
                    replicationOsSupported);
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Replication failed to get host server details", e);
                return new ReplicationGetHostDetailsResponse()
                {
                    ErrorCode = e.Message.StartsWith("ALTERR", StringComparison.OrdinalIgnoreCase) ? e.Message : "ALTERR_AOSSERVICE_027",
                    ErrorMessage = e.Message
                    
                };
            }
        }

        /// <summary>
        /// Session-aware version of the check above. Replication also requires the caller's account
        /// to have a backup location of type Local, taken from the out argument of
        /// GetBackupLocation. Unsupported results are logged with their reasons but still returned
        /// as a normal response.
        /// </summary>
        public ReplicationGetHostDetailsResponse ReplicationGetServerHostDetails(string sessionId)
        {
            try
            {
                Authorize(sessionId);
                var session = GetSession(sessionId);
                var osType = providerFactory.AgentEnvironmentProvider.GetOperatingSystem();
                var hostName = providerFactory.GetHyperVLocalHostEnvironmentProvider().GetHostName(new HostBase(){HostAddress = "LOCALHOST"});
                BackupLocation backupLocation = null;
                using (var configUow = providerFactory.ConfigProvider.GetConfigUow(true))
                {
                    var dbAccount = configUow.UserAccounts.GetByUsername(session.AccountDetails.Username, true);
                    configUow.UserAccountLocations.GetBackupLocation(dbAccount.ID, out backupLocation);
                }

                var replicationOsSupported = (int) osType >= 13 && (int) osType <= 16;
                var backupLocationSupported = backupLocation != null && backupLocation.LocationType == LocationType.Local;
                var replicationSupported = replicationOsSupported && backupLocationSupported;

                var hostType = (int) osType >= 12 && (int) osType <= 16 ? HostType.HyperV : HostType.Unknown;
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    $"HostType: {hostType}, OsType: {osType}, BackupLocationType: {backupLocation?.LocationType}");
                if (!replicationSupported)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Replication not supported for user " +
                                                                             session.AccountDetails.Username);
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                        $"Host Os Type supported: {replicationOsSupported}");
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                        $"Backup location supported: {backupLocationSupported}");
                }


                return new ReplicationGetHostDetailsResponse(hostName, "LOCALHOST", hostName, hostType, osType,
                    replicationSupported);
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    "Replication failed to get host server details for Session Id: " + sessionId, e);
                
                return new ReplicationGetHostDetailsResponse()
                {
                    ErrorCode = e.Message.StartsWith("ALTERR", StringComparison.OrdinalIgnoreCase) ? e.Message : "ALTERR_AOSSERVICE_027",
                    ErrorMessage = e.Message
                    
                };
            }
        }

        /// <summary>
        /// Lists each replication host linked to the caller's account, flagging which link is the
        /// default. Any failure is logged and gives an empty list with no error code.
        /// </summary>
        public List<Contracts.Data.HostManagement.ReplicationHost> ReplicationGetServerReplicationHosts(string sessionId)
        {
            try
            {
                Authorize(sessionId);
                var session = GetSession(sessionId);
                var toReturn = new  List<Contracts.Data.HostManagement.ReplicationHost>();

                using (var configUow = providerFactory.ConfigProvider.GetConfigUow(true))
                {
                    var dbAccount = configUow.UserAccounts.GetByUsername(session.AccountDetails.Username, true);

                    foreach (var dbAccountHostLink in configUow.AccountHostLinks.GetByAccountId(dbAccount.ID))
                    {
                        toReturn.Add(ReplicationHostMapper.ToReplicationHost(configUow.ReplicationHosts.Get(dbAccountHostLink.ReplicatonHostId), dbAccountHostLink.IsDefault));
                    }

                }

                return toReturn;
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    "Replication failed to get host server details for Session Id: " + sessionId, e);
                return new List<Contracts.Data.HostManagement.ReplicationHost>();

            }
        }

        /// <summary>
        /// Asks the replication summary for the boot status of the given VMs. Every element must be
        /// castable to VirtualMachineDei; any other element makes Cast throw, which is returned as
        /// ALTERR_AOSSERVICE_028.
        /// </summary>
        public ReplicationGetBootedStatusResponse ReplicationGetVmsReplicationBootedStatus(string sessionId, List<VirtualMachineHostDei> vms)
        {
            try
            {
                Authorize(sessionId);
                return new ReplicationGetBootedStatusResponse(providerFactory.ReplicationSummaryProvider.GetReplicationBootStatus(vms.Cast<Contracts.Data.Config.DatabaseMappings.VirtualMachineDei>().ToList()));

            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    "Replication failed to get booted status for Session Id: " + sessionId, e);
                return new ReplicationGetBootedStatusResponse
                {
                    ErrorCode = e.Message.StartsWith("ALTERR", StringComparison.OrdinalIgnoreCase) ? e.Message : "ALTERR_AOSSERVICE_028",
                    ErrorMessage = e.Message
                };
            }
        }

        /// <summary>
        /// Applies each status, keyed by cluster ID and VM system ID, one at a time. A failure
        /// stops the loop and leaves earlier updates applied.
        /// </summary>
        public BaseResponse UpdateReplicationStatus(string sessionId, ReplicationUpdateStatus newStatusDetails)
        {
            try
            {
                Authorize(sessionId);
                foreach (var newStatusDetail in newStatusDetails.NewStatuses)
                {
                    providerFactory.ReplicationSummaryProvider.UpdateReplicationStatus(newStatusDetail.Key.ClusterId, newStatusDetail.Key.VirtualMachineSystemId, newStatusDetail.Value);
                }

                return new BaseResponse();
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    "Replication failed to update replication status for Session Id: " + sessionId, e);
                return new BaseResponse
                {
                    ErrorCode = e.Message.StartsWith("ALTERR", StringComparison.OrdinalIgnoreCase) ? e.Message : "ALTERR_AOSSERVICE_029",
                    ErrorMessage = e.Message
                };
            }
        }

        #endregion

        #region IOffsiteServerRestService implementation

        /// <summary>
        /// The entity type check runs before the try block and before Authorize, so a non-VM
        /// request throws NotSupportedException to the caller instead of returning an error
        /// response.
        /// </summary>
        public RestoreDetailsResponse GetRestoreDetails(string sessionId, RestoreDetailsRequest restoreDetailsRequest)
        {
            if (restoreDetailsRequest.EntityType != EntityIdentifier.EntityTypes.VirtualMachine)
                throw new NotSupportedException(
                    string.Format("Entity type not supported: {0}", restoreDetailsRequest.EntityType));

            CancellationTokenSource tokenSource = null;
            try
            {
                Authorize(sessionId);
                var session = GetSession(sessionId);

                Contracts.OffsiteServer.Data.Config.UserAccount dbAccount;
                BackupLocation backupLocation;
                using (var configUow = providerFactory.ConfigProvider.GetConfigUow(true))
                {
                    dbAccount = configUow.UserAccounts.GetByUsername(session.AccountDetails.Username, true);
                    backupLocation = configUow.UserAccountLocations.GetBackupLocation(dbAccount.ID);
                }

                // VM filters with no customer are scoped to the caller's account; filters that
                // already name a customer keep it.
                if (restoreDetailsRequest.OnlyForEntities != null)
                    foreach (var vmId in restoreDetailsRequest.OnlyForEntities.OfType<VirtualMachineIdentifier>())
                    {
                        vmId.CustomerId = vmId.CustomerId ?? dbAccount.ID;
                    }

                // 3600000 milliseconds gives the restore lookup one hour before its token is
                // cancelled. The source is disposed in finally whichever way the method exits.
                tokenSource = new CancellationTokenSource(3600000);
                var entityRestoreDetails = providerFactory
                    .CreateRestoreLocator(dbAccount.ID, restoreDetailsRequest.ConfiguredEntitiesOnly)
                    .GetRestoreDetails(backupLocation, restoreDetailsRequest.EntityType,
                        restoreDetailsRequest.OnlyForEntities, tokenSource.Token);

                return new RestoreDetailsResponse() {RestoreDetails = entityRestoreDetails};
            }
            catch (Exception e)
            {
                // Failures are returned as ALTERR_AOSSERVICE_013.
                Tracer.Error("Could not retrieve restore details for Session ID: " + sessionId, e, this,
                    "GetRestoreDetails");
                return new RestoreDetailsResponse
                {
                    ErrorCode = "ALTERR_AOSSERVICE_013",
                    ErrorMessage = e.Message,
                    ExceptionInfo = ExceptionHelpers.CreateExInfoFromErrorCode("ALTERR_AOSSERVICE_013")
                };
            }
            finally
            {
                tokenSource?.Dispose();
            }
        }

        /// <summary>
        /// Opens a session without calling Authorize, since the caller has no JWT yet. It rejects
        /// client protocol versions that CheckSupported refuses against Vmb90, creates a GUID
        /// session ID, issues a JWT built from that ID and stores the SessionDetails under it. On
        /// later calls, Authorize reads that JWT from the caller's password.
        /// </summary>
        public SessionResponse StartSession(SessionDetails session)
        {
            Tracer.Info($"Session {session.SessionType}", this, "StartSession");
            try
            {
                ServiceVersions.CheckSupported(session.ClientProtocolVersion, ServiceVersions.RentevanVersions.Vmb90);
                var sesionId = Guid.NewGuid().ToString();
                var tokenPayload = new TokenPayload(sesionId, null, JwtTokenExpireAfterDays, null);
                var jwt = tokenEncoder.Encode(tokenPayload, encryptionKey);
                // Dictionary.Add throws on a duplicate key; a new GUID on every call keeps the
                // keys distinct.
                lock (SessionList)
                {
                    SessionList.Add(sesionId, session);
                }

                return new SessionResponse()
                {
                    SessionId = sesionId,
                    Jwt = jwt,
                    ProductProtocolVersion = ServiceVersions.Current.Obs
                };
            }
            catch (Exception e)
            {
                Tracer.Error("Could not Start Session for user " + session.AccountDetails.Username, e, this,
                    "StartSession");
                var errorCode = "ALTERR_AOSSERVICE_014";
                return new SessionResponse
                {
                    ErrorCode = errorCode,
                    ErrorMessage = e.Message,
                    ExceptionInfo = ExceptionHelpers.CreateExInfoFromErrorCode(errorCode)
                };
            }
        }

        /// <summary>
        /// Removes the session after authorization; an unknown ID is not an error. Methods that
        /// call GetSession with that ID afterwards fail with ALTERR_AOSSERVICE_012.
        /// </summary>
        public BaseResponse EndSession(string sessionId)
        {
            try
            {
                Authorize(sessionId);
                lock (SessionList)
                {
                    if (SessionList.ContainsKey(sessionId)) SessionList.Remove(sessionId);
                }

                return new BaseResponse();
            }
            catch (Exception e)
            {
                Tracer.Error("Could not End Session Id " + sessionId, e, this, "EndSession");
                var errorCode = "ALTERR_AOSSERVICE_015";
                return new BaseResponse
                {
                    ErrorCode = errorCode,
                    ErrorMessage = e.Message,
                    ExceptionInfo = ExceptionHelpers.CreateExInfoFromErrorCode(errorCode)
                };
            }
        }

        #endregion implementation of IOffsiteServerRestService

        #region Private & static members

        /// <summary>
        /// Returns true only if the JWT decodes with the current key and its subject is an open
        /// session. Any exception gives false, including the one thrown when the decoder has not
        /// been created yet.
        /// </summary>
        public static bool Authenticate(string jwt)
        {
            try
            {
                var tokens = tokenDecoder.Decode(jwt, encryptionKey);
                lock (SessionList)
                {
                    return SessionList.ContainsKey(tokens.Item2.Subject);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Takes the JWT from the password of the current thread principal's PasswordIdentity,
        /// decodes it and requires its subject to equal sessionId, ignoring case. It does not
        /// consult SessionList. Every failure, the mismatch included, is rethrown as
        /// ALTERR_AOSSERVICE_011, which the replication methods pass through as their error code.
        /// </summary>
        public static void Authorize(string sessionId)
        {
            try
            {
                var passwordIdentity = (PasswordIdentity) Thread.CurrentPrincipal.Identity;
                var tokens = tokenDecoder.Decode(passwordIdentity.Password, encryptionKey);
                lock (SessionList)
                {
                    if (!sessionId.Equals(tokens.Item2.Subject, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("ALTERR_AOSSERVICE_010"); //SessionId and password don't match
                }
            }
            catch
            {
                throw new Exception("ALTERR_AOSSERVICE_011"); //Can't authorize
            }
        }

        /// <summary>
        /// Returns the stored SessionDetails, or throws ALTERR_AOSSERVICE_012 when no session is
        /// open under that ID.
        /// </summary>
        private static SessionDetails GetSession(string sessionId)
        {
            lock (SessionList)
            {
                SessionDetails session;
                if (!SessionList.TryGetValue(sessionId, out session))
                    throw new Exception("ALTERR_AOSSERVICE_012");
                return session;
            }
        }

        #endregion
    }
}
