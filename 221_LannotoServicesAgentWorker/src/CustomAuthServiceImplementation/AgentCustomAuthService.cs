/*
 * Handles the calls that backup agents make to this worker over WCF and passes each one to a
 * collaborator. Activity state goes to the activity-state database, job and error results go to
 * job housekeeping, share and move requests go back out to agents through the proxy helper, and
 * snapshot coordination goes to the VSS handler and the snapshot queue. Nearly every public method
 * wraps its work in a try block and returns a ServiceReturn of Success, PartialSuccess or Error
 * instead of letting an exception reach the caller. The object itself holds only two dictionaries
 * of chunked volume bitmap sessions and a lock for share requests, and each is guarded because one
 * instance serves concurrent calls. A bitmap transfer needs its calls in order for each session id
 * (start, then chunks, then end), and stale sessions are swept whenever a new one starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading.Tasks;
using Lannoto.Base.Errors;
using Lannoto.Base.Utilities.Networking;
using Lannoto.Constants.Snapshot;
using Lannoto.Providers.SblStore;
using Lannoto.Services.Agent.CustomAuth.Interface;
using Lannoto.Services.BackupAgent.Interface;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Newtonsoft.Json;
using LannotoBackupAgent = Lannoto.Vmb.SharedContracts.Data.Config.Host;
using LannotoBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.LocalBackupLocation;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DriveSharing;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Data.VSS.Repo;
using Lannoto.Contracts.Helpers;
using Lannoto.Contracts.Interfaces.Config;
using JobType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobType;
using Lannoto.Contracts.Interfaces.Activity.Cache;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.DataSync.Config;
using Lannoto.Contracts.Interfaces.JobHouseKeeping;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Contracts.Interfaces.Scheduler;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Contracts.Interfaces.VSS.Cache;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective;

using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Data.ConfigBackup;
using BackupAgentConnectionStatus = Lannoto.Contracts.Data.BackupAgents.BackupAgentConnectionStatus;
using Lannoto.Contracts.Data.ProfileMigration;
using Lannoto.Contracts.Data.VSS;
using VolumeBitmapStoreTransmitter = Lannoto.Contracts.Data.VSS.VolumeBitmapStoreTransmitter;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using JobOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType;
using LocationType = Lannoto.Vmb.SharedContracts.Data.Config.LocationType;
using ServiceExtensions = Lannoto.Contracts.Mappers.Service.Response;
using VolumeDetail = Lannoto.Contracts.Data.VSS.Repo.VolumeDetail;
using BaseResult = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult;
using LannotoUser = Lannoto.Contracts.Data.Config.LannotoUser;
using Job = Lannoto.Vmb.SharedContracts.Data.Jobs.Job;

namespace Lannoto.Services.Agent.Worker.CustomAuthServiceImplementation
{
    /// <summary>
    /// One instance serves all calls and they may run concurrently, so anything stored on the
    /// object must be locked, as the bitmap session dictionaries and shareLock are.
    /// MaxItemsInObjectGraph sets how many objects WCF will serialize or deserialize in one
    /// message, and large arguments such as job batches or snapshot queues count against it.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, MaxItemsInObjectGraph = 656360)]
    public class AgentCustomAuthService : IAgentCustomAuthService, IAgentCustomAuthConnectivity, IAgentCustomAuthDataSync, IAgentCustomAuthVssHandler, IAgentCustomAuthActivity, IAgentCustomAuthDriveManagement, IAgentCustomAuthVolumeBitmapStore, IAgentCustomAuthVssQueue, IAgentCustomAuthConfigBackup, IAgentCustomAuthStoreAuthTokens
    {
        #region Fields

        private readonly ILogProvider logProvider;
        private readonly IConfigSync configSync;
        private readonly IProviderFactory providerFactory;
        private readonly IVssHandler vssHandler;
        private readonly ISnapshotQueue snapshotQueue;
        /// <summary>
        /// Holds the live job-progress rows that the Broadcast methods write and
        /// VirtualMachineHasActivityOnAnotherHost reads. Each call opens its own context and unit
        /// of work and disposes both before returning.
        /// </summary>
        private readonly IDatabaseProvider<IActivityStateUow> activityStateDatabase;
        private readonly IJobHouseKeeping jobHouseKeeping;
        private readonly IVolumeBitmapStore volumeBitmapStore;
        /// <summary>
        /// Opens a proxy to a backup agent for the length of one callback. It is used to push jobs,
        /// share requests and delete-share requests back out to agents.
        /// </summary>
        private readonly IProxyHelper<IBackupAgentService> backupAgentProxyHelper;
        /// <summary>
        /// Supplies connection details in three ways: for local authentication, by host id, or by
        /// the id of the managing backup agent.
        /// </summary>
        private readonly IConnectionManager connectionManager;
        private readonly IMaintenanceScheduler maintenanceScheduler;
        /// <summary>
        /// Owns the config backup download sessions. This class only forwards ids, offsets and
        /// lengths to it.
        /// </summary>
        private readonly IConfigBackupFileTransmitter configBackupFileTransmitter;
        private readonly Lannoto.Contracts.Interfaces.Maintenance.IAgentMaintenanceProvider maintenanceProvider;
        private readonly Lannoto.Contracts.Interfaces.DataTransfer.Dedup.IDedupProvider dedupProvider;

        #region Volume Bitmap Store

        /// <summary>
        /// Held for the whole of ShareLocation, so the stored-share check, the agent call and the
        /// database update of one request all finish before another request starts.
        /// </summary>
        private readonly object shareLock = new object();
        /// <summary>
        /// Open bitmap upload sessions, keyed by the id that VolumeBitmapStoreStartSaveSession
        /// hands out. Each entry holds the buffer being filled and the time of its last call, and
        /// the dictionary is locked on itself.
        /// </summary>
        private readonly Dictionary<Guid, VolumeBitmapStoreTransmitter.SaveTransitDetails> saveDictionary = new Dictionary<Guid, VolumeBitmapStoreTransmitter.SaveTransitDetails>();
        /// <summary>
        /// Open bitmap download sessions, keyed by id, each holding a computed combined bitmap.
        /// This dictionary is locked on itself, apart from saveDictionary, so upload calls and
        /// download calls do not block each other.
        /// </summary>
        private readonly Dictionary<Guid, VolumeBitmapStoreTransmitter.GetTransitDetails> getDictionary = new Dictionary<Guid, VolumeBitmapStoreTransmitter.GetTransitDetails>();

        #endregion

        #endregion

        #region .    Constructor

        /// <summary>
        /// Constructor for <see cref="AgentCustomAuthService"/> class
        /// </summary>
        /// <param name="logProvider"></param>
        /// <param name="configSync"></param>
        /// <param name="providerFactory"></param>
        /// <param name="vssHandler"></param>
        /// <param name="activityStateDatabase"></param>
        /// <param name="jobHouseKeeping"></param>
        /// <param name="backupAgentProxyHelper"></param>
        /// <param name="connectionManager"></param>
        /// <param name="volumeBitmapStore"></param>
        /// <param name="snapshotQueue"></param>
        /// <param name="maintenanceScheduler"></param>
        /// <param name="configBackupFileTransmitter"></param>
        /// <exception cref="ArgumentNullException"></exception>
        public AgentCustomAuthService(
            ILogProvider logProvider,
            IConfigSync configSync,
            IProviderFactory providerFactory,
            IVssHandler vssHandler,
            IDatabaseProvider<IActivityStateUow> activityStateDatabase,
            IJobHouseKeeping jobHouseKeeping,
            IProxyHelper<IBackupAgentService> backupAgentProxyHelper,
            IConnectionManager connectionManager,
            IVolumeBitmapStore volumeBitmapStore,
            ISnapshotQueue snapshotQueue,
            IMaintenanceScheduler maintenanceScheduler,
            IConfigBackupFileTransmitter configBackupFileTransmitter,
            Lannoto.Contracts.Interfaces.Maintenance.IAgentMaintenanceProvider maintenanceProvider,
            Lannoto.Contracts.Interfaces.DataTransfer.Dedup.IDedupProvider dedupProvider)
        {
            // Ten of the fourteen dependencies are checked here. volumeBitmapStore,
            // maintenanceScheduler, maintenanceProvider and dedupProvider are stored as given, so
            // a null one shows up only when a method that uses it runs; that method's try block
            // then turns the exception into an Error result.
            if (logProvider == null)
            {
                throw new ArgumentNullException(nameof(logProvider));
            }
            if (configSync == null)
            {
                throw new ArgumentNullException(nameof(configSync));
            }
            if (providerFactory == null)
            {
                throw new ArgumentNullException(nameof(providerFactory));
            }
            if (vssHandler == null)
            {
                throw new ArgumentNullException(nameof(vssHandler));
            }
            if (activityStateDatabase == null)
            {
                throw new ArgumentNullException(nameof(activityStateDatabase));
            }
            if (jobHouseKeeping == null)
            {
                throw new ArgumentNullException(nameof(jobHouseKeeping));
            }            
            if (backupAgentProxyHelper == null)
            {
                throw new ArgumentNullException(nameof(backupAgentProxyHelper));
            }
            if (connectionManager == null)
            {
                throw new ArgumentNullException(nameof(connectionManager));
            }
            if (snapshotQueue == null)
            {
                throw new ArgumentNullException(nameof(snapshotQueue));
            }
            if (configBackupFileTransmitter == null)
            {
                throw new ArgumentNullException(nameof(configBackupFileTransmitter));
            }
            this.logProvider = logProvider;
            this.configSync = configSync;
            this.providerFactory = providerFactory;
            this.vssHandler = vssHandler;
            this.activityStateDatabase = activityStateDatabase;
            this.jobHouseKeeping = jobHouseKeeping;
            this.volumeBitmapStore = volumeBitmapStore;
            this.backupAgentProxyHelper = backupAgentProxyHelper;
            this.connectionManager = connectionManager;
            this.snapshotQueue = snapshotQueue;
            this.maintenanceScheduler = maintenanceScheduler;
            this.configBackupFileTransmitter = configBackupFileTransmitter;
            this.maintenanceProvider = maintenanceProvider;
            this.dedupProvider = dedupProvider;
        }

        #endregion

        #region .   Interfaces

        #region IAgentCustomAuthActivity

        /// <summary>
        /// Replaces the stored progress view in one unit of work: rows that the activity store
        /// treats as stale are cleared first, then the given containers are upserted. An empty list
        /// still clears. A null list makes Any throw and returns Error. Exceptions are not traced
        /// here, only mapped to Error.
        /// </summary>
        public ServiceReturn BroadcastReplace(List<ProgressContainer> progressContainers)
        {
            try
            {
                // The context and the unit of work are disposed at the end of the using blocks,
                // even on exception. The write paths pass false to CreateUnitOfWork, while the
                // read in VirtualMachineHasActivityOnAnotherHost passes true.
                using (var dbContext = activityStateDatabase.DbContext)
                {
                    using (var activityStateUow = dbContext.Object.CreateUnitOfWork(false))
                    {
                        activityStateUow.ActivityState.ClearStaleActivityState();
                        if (progressContainers.Any())
                        {
                            activityStateUow.ActivityState.Upsert(progressContainers);
                        }
                    }
                }
                return new ServiceReturn(ServiceReturnResult.Success);
            }
            catch (Exception)
            {
                return new ServiceReturn(ServiceReturnResult.Error);
            }
        }

        /// <summary>
        /// Works like BroadcastReplace but skips the stale clear, so rows not named in the list are
        /// left as they are. An empty list opens and disposes a unit of work without touching any
        /// data.
        /// </summary>
        public ServiceReturn BroadcastUpdate(List<ProgressContainer> progressContainers)
        {
            try
            {
                using (var dbContext = activityStateDatabase.DbContext)
                {
                    using (var activityStateUow = dbContext.Object.CreateUnitOfWork(false))
                    {
                        if (progressContainers.Any())
                        {
                            activityStateUow.ActivityState.Upsert(progressContainers);
                        }
                    }
                }
                return new ServiceReturn(ServiceReturnResult.Success);
            }
            catch (Exception)
            {
                return new ServiceReturn(ServiceReturnResult.Error);
            }
        }

        /// <summary>
        /// Deletes the rows for the given containers; the activity store decides which rows match.
        /// An empty list changes nothing and returns Success.
        /// </summary>
        public ServiceReturn BroadcastRemove(List<ProgressContainer> progressContainers)
        {
            try
            {
                using (var dbContext = activityStateDatabase.DbContext)
                {
                    using (var activityStateUow = dbContext.Object.CreateUnitOfWork(false))
                    {
                        if (progressContainers.Any())
                        {
                            activityStateUow.ActivityState.Delete(progressContainers);
                        }
                    }
                }
                return new ServiceReturn(ServiceReturnResult.Success);
            }
            catch (Exception)
            {
                return new ServiceReturn(ServiceReturnResult.Error);
            }
        }

        /// <summary>
        /// Passes the job ids to the activity store, which returns a list of job ids through its
        /// out parameter, and sends that list back as it is. On any exception the data is null, so
        /// callers must check the result before they read it.
        /// </summary>
        public ServiceReturn<List<string>> BroadcastKeepAlive(List<string> jobIds)
        {
            try
            {
                // This empty list is always replaced when KeepAlive returns normally, because the
                // language requires the method to assign its out parameter.
                var resultJobIds = new List<string>();
                using (var dbContext = activityStateDatabase.DbContext)
                {
                    using (var activityStateUow = dbContext.Object.CreateUnitOfWork(false))
                    {
                        activityStateUow.ActivityState.KeepAlive(jobIds, out resultJobIds);
                    }
                }
                return new ServiceReturn<List<string>>(ServiceReturnResult.Success, null, resultJobIds);
            }
            catch (Exception)
            {
                return new ServiceReturn<List<string>>(ServiceReturnResult.Error, null, (List<string>)null);
            }
        }

        /// <summary>
        /// Reports whether the same VM, in the same cluster, has an in-progress job of the same
        /// operation and sub-operation type on a host other than hostId. All rows are read, then
        /// filtered in memory. Example: a row for VM "vm1", cluster "c1", host "h2" with matching
        /// types gives true for hostId "h1" and false for hostId "h2". The id comparisons ignore
        /// case, so "H2" counts as the same host as "h2".
        /// </summary>
        public ServiceReturn<bool> VirtualMachineHasActivityOnAnotherHost(string clusterId, string virtualMachineSystemId, string hostId, JobType jobType)
        {
            try
            {
                List<ProgressContainer> progressContainers;
                using (var dbContext = activityStateDatabase.DbContext)
                {
                    using (var activityStateUow = dbContext.Object.CreateUnitOfWork(true))
                    {
                        progressContainers = activityStateUow.ActivityState.Get();
                    }
                }

                // If a row has a null Job or a null compared id, the Equals call throws. The catch
                // then returns Error with false, not a plain false.
                var hasActivity = progressContainers.Any(w =>
                    w.Job.VirtualMachineSystemId.Equals(virtualMachineSystemId, StringComparison.InvariantCultureIgnoreCase)
                    && w.Job.ClusterId.Equals(clusterId, StringComparison.InvariantCultureIgnoreCase)
                    && !w.Job.HostId.Equals(hostId, StringComparison.InvariantCultureIgnoreCase)
                    && w.Job.JobOperationType == jobType.OperationType
                    && w.Job.JobSubOperationType == jobType.SubOperationType);

                logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"VirtualMachineHasActivityOnAnotherHost {clusterId}, vmSystemId {virtualMachineSystemId}, hostId: {hostId} Has Activity for Job {jobType.OperationType}? {hasActivity}");
                return new ServiceReturn<bool>(ServiceReturnResult.Success, null, hasActivity);
            }
            catch (Exception)
            {
                // Error comes back with false as its data, so a caller that reads only ReturnData
                // cannot tell a failure from no activity.
                return new ServiceReturn<bool>(ServiceReturnResult.Error, null, false);
            }
        }

        #endregion

        #region IAgentCustomAuthConfigBackup

        /// <summary>
        /// Opens a download session for the named config backup file and returns its id. The caller
        /// then reads chunks with ConfigBackupGetData and closes the session with
        /// ConfigBackupEndDownloadSession. The transmitter decides how the name is resolved and
        /// what it keeps for each session.
        /// </summary>
        public ServiceReturn<Guid> ConfigBackupStartDownloadSession(string fileName)
        {
            try
            {
                var sessionId = configBackupFileTransmitter.StartDownloadSession(fileName);
                var serviceResponse = ServiceExtensions.Map<Guid>(ServiceReturnResult.Success);
                serviceResponse.ReturnData = sessionId;
                return serviceResponse;
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), ex);
                return ServiceExtensions.Map<Guid>(ServiceReturnResult.Error, ex);
            }
        }

        /// <summary>
        /// Returns whatever chunk the transmitter gives for this session, offset and length. If the
        /// transmitter rejects the id or the range, the result is Error with the exception
        /// attached.
        /// </summary>
        public ServiceReturn<GetFileChunkReturn> ConfigBackupGetData(Guid id, long offset, long length)
        {
            try
            {
                var fileChunk = configBackupFileTransmitter.GetData(id, offset, length);
                var serviceResponse = ServiceExtensions.Map<GetFileChunkReturn>(ServiceReturnResult.Success);
                serviceResponse.ReturnData = fileChunk;
                return serviceResponse;
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), ex);
                return ServiceExtensions.Map<GetFileChunkReturn>(ServiceReturnResult.Error, ex);
            }
        }

        /// <summary>
        /// Ends one session. ConfigBackupCloseAndCleanup below takes no id and acts on the
        /// transmitter as a whole.
        /// </summary>
        public ServiceReturn ConfigBackupEndDownloadSession(Guid id)
        {
            try
            {
                configBackupFileTransmitter.EndDownloadSession(id);
                return ServiceExtensions.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), ex);
                return ServiceExtensions.Map(ServiceReturnResult.Error, ex);
            }
        }

        /// <summary>
        /// Returns nothing, so failures are only traced and the caller cannot see them.
        /// </summary>
        public void ConfigBackupCloseAndCleanup()
        {
            try
            {
                configBackupFileTransmitter.CloseAndCleanup();
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), "Failed to properly close ConfigBackupFileTransmitter", ex);
            }
        }

        #endregion

        #region IAgentCustomAuthConnectivity

        /// <summary>
        /// Makes no check beyond being reached: if the call arrives and the trace is written, the
        /// agent's connection to this service works. Only a failing trace can produce Error.
        /// </summary>
        public ServiceReturn TestAgentCustomAuthConnection()
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name, null), "Testing Vellarel Backup Agent Connection: Communication with Vellarel CustomAuth Service Successful.");
                return new ServiceReturn(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name, null), ex);
                return new ServiceReturn(ServiceReturnResult.Error);
            }
        }

        public ServiceReturn<bool> IsOwnerOfIp(string ipAddress)
        {
            try
            {
                // The address list is built once so it can be both traced and searched.
                var ips = NetworkingUtilities.GetLocalIpV4Addresses(true).ToArray();
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name, null), $"Testing Vellarel Backup Agent Connection: Checking IP {ipAddress} inside {string.Join(",", ips)}");
                foreach (var ip in ips)
                {
                    if (ip.Equals(ipAddress, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return new ServiceReturn<bool>(ServiceReturnResult.Success, null, true);
                    }                    
                }

                return new ServiceReturn<bool>(ServiceReturnResult.Success, null, false);
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name, null), ex);
                return new ServiceReturn<bool>(ServiceReturnResult.Error, null, false);
            }
        }

        #endregion

        #region IAgentCustomAuthDataSync        

        /// <summary>
        /// Before anything else, the agent's connection status is set to Success. That update has
        /// its own try block, so a database failure there is only traced and the cache is still
        /// returned.
        /// </summary>
        public ServiceReturn<string> GetConfigurationCache(string backupAgentId)
        {
            try
            {
                using (var configUow = providerFactory.Config.GetConfigUow(false))
                {
                    configUow.BackupAgents.SetConnectionStatus(backupAgentId, BackupAgentConnectionStatus.Success);
                    configUow.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), ex);
            }

            try
            {
                // The cache is returned as JSON text. When no cache is found for the id, the
                // result is Success with an empty string, not Error, so callers must treat an
                // empty string as "no cache".
                IConfigCacheDatabase configCacheDatabase =
                    configSync.GetConfigCacheDatabaseFromConfigDatabaseById(backupAgentId);
                if (configCacheDatabase == null)
                {
                    logProvider.Trace(
                        logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null),
                            "Backup Agent " + backupAgentId + " didn't return any database information.");
                }

                return new ServiceReturn<string>( ServiceReturnResult.Success, null, configCacheDatabase == null ? string.Empty : JsonConvert.SerializeObject(configCacheDatabase) );
            }
            catch (Exception ex)
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel( GetType().FullName, System.Reflection.MethodBase.GetCurrentMethod().Name, null ), ex );
                return ServiceExtensions.Map<string>( ServiceReturnResult.Error, ex );
            }
        }

        /// <summary>
        /// Collects, for each VM, its latest archived backup that ended in Success. If one VM
        /// fails, the failure is traced and that VM is skipped, so the others still come back.
        /// Example: for three VMs where the second one throws, the result is Success with two jobs.
        /// </summary>
        public ServiceReturn<List<ArchivedJob>> GetLatestArchivedJobs(List<ClusterVmIdentifier> clusterVmIdentifiers)
        {
            var archivedJobs = new List<ArchivedJob>();

            try
            {
                foreach (var clusterVmIdentifier in clusterVmIdentifiers)
                {
                    try
                    {
                        // Asks the provider only for Backup operations whose result was Success.
                        var latestArchivedJobs = providerFactory.ArchivedJobProvider.GetLatest(clusterVmIdentifier, new List<JobOperationType>() { JobOperationType.Backup }, null, new List<BaseResult>() { BaseResult.Success } );
                        if (latestArchivedJobs != null && latestArchivedJobs.Any() )
                        {
                            // Single expects exactly one latest entry. If the provider returns
                            // more than one, Single throws and the catch below skips that VM.
                            archivedJobs.Add(latestArchivedJobs.Single());
                        }
                    }
                    catch (Exception ex)
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name, null), $"Could not retrieve latest successful backup for {clusterVmIdentifier}", ex);
                    }
                }

                var result = ServiceExtensions.Map<List<ArchivedJob>>(ServiceReturnResult.Success);
                result.ReturnData = archivedJobs;
                return result;
            }
            catch (Exception ex)
            {
                // Reached only for failures outside the per-VM try block. A null list fails before
                // anything is gathered and gives Error. If jobs were already gathered, they are
                // returned as PartialSuccess.
                if (archivedJobs.Count > 0)
                {
                    var result = ServiceExtensions.Map<List<ArchivedJob>>(ServiceReturnResult.PartialSuccess, ex);
                    result.ReturnData = archivedJobs;
                    return result;
                }
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name, null), ex);
                return ServiceExtensions.Map<List<ArchivedJob>>(ServiceReturnResult.Error, ex);
            }
        }

        /// <summary>
        /// Archives the error messages an agent sends and returns the Guid of each one that was
        /// stored.
        /// </summary>
        public ServiceReturn<List<string>> SyncErrorHistory(List<ErrorMessage> errorMessages)
        {
            var archivedIds = new List<string>();
            
            try
            {
                // A null list is not an error: the result is Success with an empty id list.
                if (errorMessages == null)
                {
                    return ServiceExtensions.MapSuccess(archivedIds);
                }

                // Messages of type ResetSquareCrescentEula are dropped before insertion, so they
                // never appear in the returned ids.
                jobHouseKeeping.InsertErrorHistory(
                    errorMessages.Where(w => w.OperationType != ErrorMessageOperationType.ResetSquareCrescentEula),
                    errorMessage =>
                    {
                        jobHouseKeeping.SendErrorMessageToUi(errorMessage);
                        // Ids are collected as each message is inserted, so after a mid-batch
                        // failure the ids archived so far are returned as PartialSuccess and
                        // the agent can resend only the rest.
                        archivedIds.Add(errorMessage.Guid);
                    });

                var result = ServiceExtensions.MapSuccess(archivedIds);
                return result;
            }
            catch (Exception ex)
            {
                if (archivedIds.Count > 0)
                {
                    var result = ServiceExtensions.Map<List<string>>(ServiceReturnResult.PartialSuccess, ex);
                    result.ReturnData = archivedIds;
                    return result;
                }
                // Only this failure, where nothing was stored, is traced. The PartialSuccess
                // return above is not traced.
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name, null), ex);
                return ServiceExtensions.Map<List<string>>(ServiceReturnResult.Error, ex);
            }
        }

        /// <summary>
        /// Replays results that an agent could not deliver earlier. Error messages are inserted,
        /// each job not yet archived goes through archive-side housekeeping, and interim values
        /// update the summaries. A job whose id already has an archived entry is skipped entirely,
        /// so sending the same batch twice does not archive or notify twice. Unlike
        /// SyncJobHouseKeepingCompleted, this path does not remove jobs from activity or set
        /// concurrency, and it does not update reset flags, VM state, charts, billing or retention.
        /// </summary>
        public ServiceReturn<List<ResetFlag>> SyncJobsAfterFailedRequest(string backupAgentId, JobErrorSync syncData)
        {
            // The label is built once and reused by every trace in this method, including the one
            // inside the job loop.
            string logLabel = logProvider.GetTypeMethodLabel( GetType().FullName, System.Reflection.MethodBase.GetCurrentMethod().Name, null );
            // InsertJobHistory fills this for each archived job, and UpdateCmc uses it for that
            // same job. It is overwritten on each pass through the loop.
            string archivedJobId = null;
            try
            {
                // Messages of type ResetSquareCrescentEula are filtered out here, as in
                // SyncErrorHistory. The rest go straight to the error repository, with no UI
                // message and no ids returned.
                if (syncData.ErrorMessages != null)
                {
                    providerFactory.ErrorRepositoryProvider.InsertErrorMessages(
                        syncData.ErrorMessages.Where(w => w.OperationType != ErrorMessageOperationType.ResetSquareCrescentEula));
                }

                if (syncData.Job != null)
                {
                    
                    // Jobs of type ResetSquareCrescentEula are skipped, and so are jobs that are
                    // already archived.
                    foreach (var job in syncData.Job.Where(w => w.JobType.OperationType != JobOperationType.ResetSquareCrescentEula))
                    {
                        ArchivedJob archivedJob = providerFactory.ArchivedJobProvider.GetByJobId(job.ID);

                        if (archivedJob == null)
                        {
                            // An Exchange restore from a CloudDataEssentialsPrimary or
                            // CloudImmutable location is relabelled RestoreExchangeSbl before
                            // archiving. The job object itself is changed, so history,
                            // notifications and usage below all see the new type. Example:
                            // RestoreExchange from CloudImmutable is stored as RestoreExchangeSbl,
                            // but from any other location type it stays RestoreExchange.
                            if (job.OperationRetrospective is RestoreRetrospective restoreRetrospective)
                            {
                                // The source location is read only for restores. Its LocationType
                                // is used only for RestoreExchange jobs, so a null location throws
                                // only in that case.
                                BackupLocation backupLocation = (job.OperationRetrospective as RestoreRetrospective).RestoredFromLocation;
                                //SBL rename archived operation type
                                if (job.JobType.OperationType == JobOperationType.RestoreExchange)
                                {
                                    if (backupLocation.LocationType == LocationType.CloudDataEssentialsPrimary
                                        || backupLocation.LocationType == LocationType.CloudImmutable)
                                    {
                                        job.JobType.OperationType = JobOperationType.RestoreExchangeSbl;
                                    }
                                }
                            }
                                   
                            // InsertJobHistory must run before UpdateCmc, because it produces the
                            // archivedJobId that UpdateCmc uses further down.
                            jobHouseKeeping.InsertJobHistory(job, out archivedJobId);
                            jobHouseKeeping.SendNotifications(job);
                            jobHouseKeeping.AddSuccessfulSandboxRestoreToConfig(job);
                            // The data verification update has its own try block, so a failure
                            // there is traced and the remaining steps for this job still run. A
                            // failure in any other step aborts the whole sync with Error.
                            try
                            {
                                providerFactory.DataVerificationDatabaseProvider
                                    .UpsertBackupLocationVerificationStatus(
                                        job,
                                        providerFactory.Config);
                            }
                            catch (Exception ex)
                            {
                                logProvider.Trace(logLabel,
                                    $"Job with ID {job.ID} is ready. Instruct Data Verification Database Provider to upsert. ERROR",
                                    ex);
                            }
                            jobHouseKeeping.UpdateCmc( job.ID, archivedJobId );

                            #region Spla usage
                            // Records usage for the job's operation type (after any relabelling
                            // above), its result, and its host, cluster and VM.
                            jobHouseKeeping.AddSplaUsage(job.JobType.OperationType, job.OperationResult.JobResult, job.HostId, job.ClusterId, job.VirtualMachineSystemId, job.VmName);
                            #endregion

                            #region Remove Used Enc Keys from Protection
                            // Marks the keys this job used, then calls
                            // DeleteMasterEncKeysIfRetentionPeriodExceeded. Both run once for each
                            // newly archived job.
                            UpdateUsedEncryptionKeys(job.OperationRetrospective);

                            jobHouseKeeping.DeleteMasterEncKeysIfRetentionPeriodExceeded();
                            #endregion Remove Used Enc Keys from Protection
                        }
                    }                    
                }

                // For interim values, the VM summary is updated only when the result is Success,
                // but the replication summary is updated for every entry. If one entry fails, the
                // rest of the interim loop is skipped; the failure is only traced and does not
                // change the returned result.
                if (syncData.InterimJobs != null)
                {
                    try
                    {
                        foreach (InterimJobValues interimJob in syncData.InterimJobs)
                        {
                            if (interimJob.JobResult == BaseResult.Success)
                            {
                                jobHouseKeeping.UpdateVirtualMachineSummaryInterim(interimJob);
                            }
                            jobHouseKeeping.UpdateReplicationSummaryInterim(interimJob);
                        }
                    }
                    catch (Exception ex)
                    {
                        logProvider.Trace(logLabel, ex);
                    }
                    
                }
            }
            catch (Exception ex)
            {
                // Any other failure returns Error without the portal call or the reset flags. This
                // includes a null syncData, which fails on its first property read.
                logProvider.Trace(logLabel, ex);
                return ServiceExtensions.Map<List<ResetFlag>>(ServiceReturnResult.Error, ex);
            }
            
            // This runs after the try block, so it is reached only when the sync above did not
            // return Error. It runs whether or not any job was archived.
            providerFactory.MspProvider.SafePortalSendInfrastructureAsync(false, true);

            // The agent's reset flags are the reply. If reading them fails, the sync still counts
            // as Success, but with null flags.
            try
            {
                return ServiceExtensions.MapSuccess(configSync.GetConfigResetFlagFromConfigDatabaseById(backupAgentId));
            }
            catch (Exception ex)
            {
                logProvider.Trace(logLabel, ex);
            }

            return ServiceExtensions.MapSuccess<List<ResetFlag>>(null);

        }

        /// <summary>
        /// Chooses the keys to mark by retrospective type. An offsite copy gives its single master
        /// key password. A retention cleanup gives all its passwords, or null when Passwords is
        /// null, because ?. passes null through. Any other type changes nothing.
        /// </summary>
        private void UpdateUsedEncryptionKeys(BaseOperationRetrospective operationRetrospective)
        {
            switch (operationRetrospective)
            {
                case OffsiteCopyRetrospective offsiteCopyRetrospective:
                    jobHouseKeeping.UpdateEncKeyLastUsed(new[] { offsiteCopyRetrospective.MasterEncKeyPassword });
                    break;
                case RetentionCleanupRetrospective retentionCleanupRetrospective:
                    jobHouseKeeping.UpdateEncKeyLastUsed(retentionCleanupRetrospective.Passwords?.ToArray());
                    break;
            }
        }

        /// <summary>
        /// Handles a batch of finished jobs from an agent and replies with the ids it accepted plus
        /// the agent's reset flags. Interim values are processed before jobs. Each job that is not
        /// yet archived goes through the full housekeeping chain. Jobs that are already archived
        /// are still removed from activity and still listed in JobIds, so a resent job is
        /// acknowledged without being archived twice.
        /// </summary>
        public ServiceReturn<JobSyncResult> SyncJobHouseKeepingCompleted(string backupAgentId, List<Job> jobs, List<InterimJobValues> interimJobs)
        {
            string logLabel = logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null);
            
            JobSyncResult result;
            // Collects the ids of successful interim jobs and of every job that passes the filter,
            // whether archived now or earlier.
            List<string> jobIds = new List<string>();
            string archivedJobId = null;
            try
            {
                // A successful interim job leaves activity, is listed as accepted, and refreshes
                // the VM summary and the UI. A failed one is not listed. The replication summary
                // is updated for every interim entry, whatever its result.
                if (interimJobs != null)
                {
                    foreach (InterimJobValues interimJob in interimJobs)
                    {
                        if (interimJob.JobResult == BaseResult.Success)
                        {
                            jobHouseKeeping.RemoveReadyJobFromActivity(interimJob.JobId);

                            jobIds.Add(interimJob.JobId);
                            jobHouseKeeping.UpdateVirtualMachineSummaryInterim(interimJob);
                            jobHouseKeeping.ReadyJobUiCallback(interimJob.JobId);
                        }
                        jobHouseKeeping.UpdateReplicationSummaryInterim(interimJob);
                    }
                }

                if (jobs != null)
                {                    
                    // Set when a job changes maximum concurrency or a Hyper-V VM is found on
                    // another node. One configuration sync then starts after the whole batch, not
                    // once per job.
                    var configurationSyncRequired = false;
                    // Jobs to send to other agents after configuration is synced.
                    // CheckIfVirtualMachineOnHyperVHasMovedAndMoveIt fills this list.
                    var followUpJobs = new List<Job>();

                    foreach (var job in jobs.Where(w => w.JobType.OperationType != JobOperationType.ResetSquareCrescentEula))
                    {
                        // The job is removed from activity before the archive check, so this also
                        // happens for resent jobs.
                        jobHouseKeeping.RemoveReadyJobFromActivity(job.ID);

                        // A successful free-space wizard run schedules a retention cleanup of its
                        // backup location, except for ImmutableLocationSbl locations. This also
                        // runs before the archive check, so a resent job schedules the cleanup
                        // again. OperationParameters must be FreeSpaceWizardParameters here. Any
                        // other type makes the as-cast null, the next line throws, and the whole
                        // batch fails.
                        if (job.OperationResult.JobResult == BaseResult.Success && job.JobType.OperationType == JobOperationType.FreeSpaceWizard)
                        {
                            var freeSpaceWizardParameters = job.OperationParameters as FreeSpaceWizardParameters;
                            if(freeSpaceWizardParameters.BackupLocation.LocationType != LocationType.ImmutableLocationSbl)
                            {
                                logProvider.Trace(logLabel, $"Free Space Wizard Finished, Scheduling a Retention Cleanup for Backup Location {freeSpaceWizardParameters.BackupLocation.ID}");
                                maintenanceScheduler.StartRetentionCleanup(freeSpaceWizardParameters.BackupLocation);
                            }
                        }
                        var existingArchivedJob = providerFactory.ArchivedJobProvider.GetByJobId(job.ID);
                        // The id is added before the archive check, so both new and
                        // already-archived jobs are acknowledged.
                        jobIds.Add(job.ID);
                        if (existingArchivedJob == null)
                        {
                            // This is the same RestoreExchange relabelling as in
                            // SyncJobsAfterFailedRequest. It must come before every call below so
                            // that each record uses the new type.
                            if (job.OperationRetrospective is RestoreRetrospective)
                            {
                                BackupLocation backupLocation = (job.OperationRetrospective as RestoreRetrospective).RestoredFromLocation;
                                //SBL rename archived operation type
                                if (job.JobType.OperationType == JobOperationType.RestoreExchange)
                                {
                                    if (backupLocation.LocationType == LocationType.CloudDataEssentialsPrimary
                                        || backupLocation.LocationType == LocationType.CloudImmutable)
                                    {
                                        job.JobType.OperationType = JobOperationType.RestoreExchangeSbl;
                                    }
                                }
                            }

                           
                            // Reset flags are updated from the job first. InsertJobHistory then
                            // produces the archivedJobId that UpdateCmc uses further down.
                            jobHouseKeeping.UpdateResetFlags(job.JobType.OperationType, job.OperationResult, job.OperationParameters);
                            jobHouseKeeping.InsertJobHistory(job, out archivedJobId);
                            // VM state, notifications, data verification, charts, storage billing
                            // and retention each take fields from the job itself. Only data
                            // verification has its own try block. An exception from any other call
                            // fails the whole batch with Error, and the later jobs are not
                            // processed.
                            jobHouseKeeping.UpdateVmState(job.JobType.OperationType, job.OperationResult, job.VirtualMachineDbId);
                            jobHouseKeeping.SendNotifications(job);
                            try
                            {
                                providerFactory.DataVerificationDatabaseProvider
                                    .UpsertBackupLocationVerificationStatus(
                                        job,
                                        providerFactory.Config);
                            }
                            catch (Exception ex)
                            {
                                logProvider.Trace(logLabel,
                                    $"Job with ID {job.ID} is ready. Instruct Data Verification Database Provider to upsert. ERROR",
                                    ex);
                            }
                            jobHouseKeeping.UpdateCharts(job.ID, job.TriggerType, job.JobType.OperationType,
                                job.OperationResult, job.OperationRetrospective, job.OperationTime,
                                job.ClusterId, job.VirtualMachineSystemId);
                            jobHouseKeeping.UpdateStorageBilling(job.ID, job.TriggerType, job.JobType.OperationType, 
                                job.OperationResult, job.OperationRetrospective, job.OperationTime,
                                job.ClusterId, job.VirtualMachineSystemId);
                            jobHouseKeeping.Retention(job.ID, job.HostId, job.VirtualMachineSystemId, job.JobType.OperationType,
                                job.OperationResult, job.OperationRetrospective);
                            jobHouseKeeping.ReadyJobUiCallback(job.ID);
                            // A true from SetMaxConcurrency marks the batch for a configuration
                            // sync. A false never clears a true set by an earlier job.
                            if (jobHouseKeeping.SetMaxConcurrency(job.JobType.OperationType, job.HostId, job.OperationResult))
                            {
                                configurationSyncRequired = true;
                            }
                            // The flag is passed in and returned, so an earlier true survives.
                            // This call may also add a follow-up job for the VM's new node.
                            configurationSyncRequired = CheckIfVirtualMachineOnHyperVHasMovedAndMoveIt(configurationSyncRequired, followUpJobs, job);
                            jobHouseKeeping.UpdateCmc(job.ID, archivedJobId);
                            jobHouseKeeping.AddSuccessfulSandboxRestoreToConfig(job);
                            #region Spla usage
                            jobHouseKeeping.AddSplaUsage(job.JobType.OperationType, job.OperationResult.JobResult, job.HostId, job.ClusterId, job.VirtualMachineSystemId, job.VmName);
                            #endregion

                            #region Remove Used Enc Keys from Protection
                            UpdateUsedEncryptionKeys(job.OperationRetrospective);

                            jobHouseKeeping.DeleteMasterEncKeysIfRetentionPeriodExceeded();
                            #endregion Remove Used Enc Keys from Protection

                        }
                    }
                    // The sync runs on a background task, so the reply below does not wait for the
                    // sync or the follow-up jobs, and their failures are not reported to this
                    // caller.
                    if (configurationSyncRequired)
                    {
                        OnConfigurationUpdateTrigger(followUpJobs);
                    }                    
                }
            }
            catch (Exception ex)
            {
                // Any failure returns Error and discards jobIds. Jobs handled before the failure
                // stay archived, so a resend skips their archiving but repeats the activity
                // removal and the free-space check.
                logProvider.Trace(logLabel, ex);
                return ServiceExtensions.Map<JobSyncResult>(ServiceReturnResult.Error, ex);
            }

            // These lines come after the try block, so an exception while reading reset flags or
            // during the portal call is not turned into an Error result.
            var resetFlag = configSync.GetConfigResetFlagFromConfigDatabaseById(backupAgentId);
            result = new JobSyncResult { ResetFlags = resetFlag, JobIds = jobIds };
            
            providerFactory.MspProvider.SafePortalSendInfrastructureAsync(true);
            return ServiceExtensions.MapSuccess(result);
        }

        /// <summary>
        /// Acts only on Hyper-V backups. It asks housekeeping for the node where the VM is running.
        /// If that node is not null, it copies the job under a new job id, points the copy at the
        /// node's host id, label and managing agent, adds it to followUpJobs, and sets the flag.
        /// Otherwise the incoming flag is returned unchanged. Example: a Hyper-V backup with a node
        /// returned adds one follow-up job and gives true; a backup on any other host type adds
        /// nothing and leaves false as false.
        /// </summary>
        private bool CheckIfVirtualMachineOnHyperVHasMovedAndMoveIt(bool atLeastOneNeedsConfigurationSync, List<Job> followUpJobs, Job job)
        {
            if (job.JobType.OperationType == JobOperationType.Backup && job.HostType == HostType.HyperV)
            {
                var node = jobHouseKeeping.GetNodeWhereVmIsRunningAndUpdate(job.OperationResult, job.HostId,
                    job.VirtualMachineSystemId, job.VirtualMachineDbId);
                if (node != null)
                {
                    var followUpJob = job.CopyBasicJobDetailsAsNewJobIdForRetryPurposes();
                    followUpJob.HostId = node.ID;
                    followUpJob.HostLabel = node.HostLabel;
                    followUpJob.TargetBackupAgent = node.ManagedByBackupAgentId;
                    followUpJobs.Add(followUpJob);
                    atLeastOneNeedsConfigurationSync = true;
                }
            }
            return atLeastOneNeedsConfigurationSync;
        }

        /// <summary>
        /// Handles a VM move reported by an agent. The summary provider records the move and
        /// returns both host summaries. Only when both are found are the two managing agents'
        /// configurations synced, the job retargeted to the new host and its agent, and the job
        /// sent to that agent. Otherwise Error is returned with no exception and nothing is sent.
        /// </summary>
        public ServiceReturn VirtualMachineMovedBetweenHosts(string targetHostName, Job job)
        {
            try
            {
                providerFactory.VirtualMachineSummaryProvider.VirtualMachineMovedBetweenHosts(job.ClusterId, targetHostName, job.HostId, job.VirtualMachineDbId, out IHost newHostSummary, out IHost oldHostSummary);
                if (newHostSummary != null && oldHostSummary != null )
                {
                    // Both agents go in one list. If one agent manages both hosts, its id appears
                    // twice.
                    configSync.SyncSpecificConfiguration(new List<string> { newHostSummary.ManagedByBackupAgentId, oldHostSummary.ManagedByBackupAgentId });

                    // The job object passed in is changed in place before it is sent, so the new
                    // agent sees the new host's id and agent.
                    job.HostId = newHostSummary.ID;
                    job.TargetBackupAgent = newHostSummary.ManagedByBackupAgentId;

                    backupAgentProxyHelper.OpenConnection(
                        connectionManager.GetConnectionByManagedByBackupAgentId(job.TargetBackupAgent),
                        proxy =>
                        {
                            proxy.AddJob(job);
                        });

                    return ServiceExtensions.Map(ServiceReturnResult.Success );
                }

                return ServiceExtensions.Map( ServiceReturnResult.Error );
            }
            catch (Exception ex)
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), ex);
                return ServiceExtensions.Map(ServiceReturnResult.Error, ex);
            }
        }

        /// <summary>
        /// Starts a full configuration sync on a new task and returns at once. The caller does not
        /// wait for it, and the task's exceptions are not observed here.
        /// </summary>
        private void OnConfigurationUpdateTrigger()
        {
            Task.Factory.StartNew(() =>
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), MethodBase.GetCurrentMethod().Name, null), "Configuration Updated Call");
                configSync.SyncConfiguration(false);
            });
        }

        /// <summary>
        /// Runs the same background sync, then sends each follow-up job to its target agent. Inside
        /// the task the sync finishes before any job is sent. Each send has its own try block, so
        /// one unreachable agent is traced and the remaining jobs are still sent.
        /// </summary>
        private void OnConfigurationUpdateTrigger(List<Job> followUpJobs)
        {
            Task.Factory.StartNew(() =>
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), MethodBase.GetCurrentMethod().Name, null), "Configuration Updated Call with Follow Up Jobs");
                configSync.SyncConfiguration(false);
                foreach (var followUpJob in followUpJobs)
                {
                    try
                    {
                        backupAgentProxyHelper.OpenConnection(connectionManager.GetConnectionByManagedByBackupAgentId(followUpJob.TargetBackupAgent), proxy =>  { proxy.AddJob(followUpJob); } );
                    }
                    catch (Exception ex)
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), MethodBase.GetCurrentMethod().Name, null), ex);
                    }
                }

                
            });
        }
        #endregion

        #region IAgentCustomAuthDriveManagement        

        /// <summary>
        /// Gets a network share for a backup location. It reuses stored share details when it can;
        /// otherwise it asks the backup agent that owns the location's host to create the share. It
        /// then saves any returned credentials and path. The whole method runs under shareLock.
        /// </summary>
        public ServiceReturn<ShareDetails> ShareLocation(LannotoBackupLocation localBackupLocation, bool isPrimary, bool isRestore, bool includeRootFolderName)
        {
            lock (shareLock)
            {
                try
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null),
                        string.Format("ShareLocation localBackupLocation: {0}, isRestore: {1}, includeRootFolderName: {2}", localBackupLocation, isRestore, includeRootFolderName));

                    // This shortcut applies only to non-restore requests for a stored location
                    // that arrive with no share path. If the database already has a path and
                    // credentials for that id, they are returned without calling any agent.
                    // Restore requests, and requests for locations with no id, always go to an
                    // agent.
                    if (!isRestore && !string.IsNullOrEmpty(localBackupLocation.ID) && string.IsNullOrWhiteSpace(localBackupLocation.SharedAsPath))
                    {
                        using (var configUow = providerFactory.Config.GetConfigUow(true))
                        {
                            // The as-cast gives null for a stored location of another type, and
                            // the ?. check then treats it as having no share.
                            var configInDb = configUow.BackupLocations.Get(localBackupLocation.ID) as LannotoBackupLocation;
                            if (!string.IsNullOrEmpty(configInDb?.SharedAsPath) && configInDb.SharedAsCredentials != null)
                            {
                                return ServiceExtensions.MapSuccess(new ShareDetails { Id = configInDb.ID, SharedAsPath = configInDb.SharedAsPath, SharedAsCredentials = configInDb.SharedAsCredentials });
                            }
                        }
                    }

                    ServiceReturn<ShareDetails> serviceResult = null;
                    // A location with no connected host id is on this machine, so it goes to the
                    // local agent through local authentication with the last user saved under the
                    // empty host key. Otherwise the agent for that host is used, with that host's
                    // last saved user.
                    if (string.IsNullOrWhiteSpace(localBackupLocation.ConnectedToHost?.ID))
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), $"Backup location is located On this Machine. Sending to Local Backup Agent");
                        LannotoUser lastUserAccount = providerFactory.LannotoUsersProvider.GetLast(string.Empty);
                        // do not allow normal creds for <6.0 system
                        if (lastUserAccount != null && lastUserAccount.Credentials == null)
                        {
                            lastUserAccount = null;
                        }
                        IServiceConnectionDetails serviceConnectionDetails = connectionManager.GetConnectionDetailsForLocalAuthentication();
                        // The proxy callback sets serviceResult. If the callback never runs, the
                        // value stays null and the checks below treat it as a failure.
                        backupAgentProxyHelper.OpenConnection(serviceConnectionDetails,
                            proxy => { serviceResult = proxy.ShareLocation(localBackupLocation, lastUserAccount, isPrimary, isRestore, includeRootFolderName); });
                    }
                    else
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), $"Backup location is located On another Hyper V. Sending to Local Backup Agent");
                        LannotoUser lastUserAccount = providerFactory.LannotoUsersProvider.GetLast(localBackupLocation.ConnectedToHost.ID);
                        IServiceConnectionDetails serviceConnectionDetails = connectionManager.GetConnectionByHostId(localBackupLocation.ConnectedToHost.ID);
                        backupAgentProxyHelper.OpenConnection(serviceConnectionDetails,
                            proxy => { serviceResult = proxy.ShareLocation(localBackupLocation, lastUserAccount, isPrimary, isRestore, includeRootFolderName); });
                    }

                    ShareDetails serviceReturnData = null;

                    // On Success, keep the agent's share details and save credentials if the agent
                    // asks for that. For a non-restore request with an id, also write the path and
                    // credentials back to the stored location.
                    if (serviceResult != null && serviceResult.ReturnResult == ServiceReturnResult.Success)
                    {
                        serviceReturnData = serviceResult.ReturnData;
                        if (serviceResult.ReturnData.SaveCredentials)
                        {
                            // Credentials are saved under the connected host id, or under the
                            // empty string for a local location. These are the same keys that
                            // GetLast reads above.
                            providerFactory.LannotoUsersProvider.SaveLannotoUser(serviceResult.ReturnData.SharedAsCredentials, string.IsNullOrWhiteSpace(localBackupLocation.ConnectedToHost?.ID) ? string.Empty : localBackupLocation.ConnectedToHost.ID);
                        }

                        if (!isRestore && !string.IsNullOrEmpty(localBackupLocation.ID))
                        {
                            using (var configUow = providerFactory.Config.GetConfigUow(false))
                            {
                                // The location is re-read by id through GetConfigUow(false) and
                                // cast directly. A missing stored location, or one of another
                                // type, therefore throws, and the whole call returns Error.
                                var configInDb = (LannotoBackupLocation)configUow.BackupLocations.Get(localBackupLocation.ID);
                                configInDb.SharedAsPath = serviceResult.ReturnData.SharedAsPath;
                                configInDb.SharedAsCredentials.ID = serviceResult.ReturnData.SharedAsCredentials.ID;
                                configInDb.SharedAsCredentials = serviceResult.ReturnData.SharedAsCredentials;
                                configUow.BackupLocations.SetSharingDetails(configInDb);
                                configUow.SaveChanges();
                            }
                            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), $"Shared As Path Updated in Database");
                        }

                        // A configuration sync is triggered if credentials were saved or the
                        // request was not a restore. A restore that saved nothing triggers no
                        // sync.
                        if (serviceResult.ReturnData.SaveCredentials || !isRestore)
                        {
                            OnConfigurationUpdateTrigger();
                            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), $"Config Sync Triggered.");
                        }
                    }
                    else
                    {
                        // For PartialSuccess with SaveCredentials, the returned credentials are
                        // still saved, and then the agent's result is changed to Error and
                        // returned. Any other failure, including a null result, is returned
                        // exactly as the agent gave it.
                        if (serviceResult != null && serviceResult.ReturnResult == ServiceReturnResult.PartialSuccess && serviceResult.ReturnData.SaveCredentials)
                        {
                            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Only Credentials Created Saving username: " + serviceResult.ReturnData.SharedAsCredentials.Username);
                            providerFactory.LannotoUsersProvider.SaveLannotoUser(serviceResult.ReturnData.SharedAsCredentials, string.IsNullOrWhiteSpace(localBackupLocation.ConnectedToHost?.ID) ? string.Empty : localBackupLocation.ConnectedToHost.ID);
                            serviceResult.ReturnResult = ServiceReturnResult.Error;
                            return serviceResult;
                        }
                        return serviceResult;
                    }

                    // A new Success result is built around the agent's data, so the caller does
                    // not receive the agent's own result object.
                    return ServiceExtensions.MapSuccess(serviceReturnData);
                }
                catch (Exception ex)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), ex);
                    return ServiceExtensions.Map<ShareDetails>(ServiceReturnResult.Error, ex);
                }
            }
        }

        /// <summary>
        /// Sends the delete to the same agent that ShareLocation would use: local authentication
        /// when the location has no connected host id, otherwise the connection for that host. The
        /// agent's result is returned as it is, which is null if the proxy callback did not run.
        /// Unlike ShareLocation, this method takes no lock and leaves stored share details
        /// untouched.
        /// </summary>
        public ServiceReturn DeleteShare(LannotoBackupLocation localBackupLocation)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), string.Format("Deleting share for location {0}", localBackupLocation));
                ServiceReturn serviceResult = null;

                if (string.IsNullOrWhiteSpace(localBackupLocation.ConnectedToHost?.ID))
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), $"Backup location is located On this Machine. Sending to Local Backup Agent");
                    IServiceConnectionDetails serviceConnectionDetails = connectionManager.GetConnectionDetailsForLocalAuthentication();
                    backupAgentProxyHelper.OpenConnection(serviceConnectionDetails,
                        proxy => { serviceResult = proxy.DeleteDriveShare(string.Empty, null, localBackupLocation); });
                }
                else
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), $"Backup location is located On another Hyper V. Sending to Local Backup Agent");
                    IServiceConnectionDetails serviceConnectionDetails = connectionManager.GetConnectionByHostId(localBackupLocation.ConnectedToHost.ID);
                    backupAgentProxyHelper.OpenConnection(serviceConnectionDetails, proxy => { serviceResult = proxy.DeleteDriveShare(string.Empty, null, localBackupLocation); });
                }

                return serviceResult;
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), ex);
                return ServiceExtensions.Map(ServiceReturnResult.Error, ex);

            }
        }

        #endregion

        #region IAgentCustomAuthStoreAuthTokens    
        /// <summary>
        /// Registers the token for a job with SblAuthTokenManager. jobId must parse as a Guid;
        /// otherwise Guid.Parse throws and Error is returned. Failures go to Tracer, not
        /// logProvider.
        /// </summary>
        public ServiceReturn AddStoreAuthToken(string jobId, string jobToken)
        {
            try
            {
                SblAuthTokenManager.AddToken(Guid.Parse(jobId), jobToken);
                return ServiceExtensions.Map(ServiceReturnResult.Success);
            }
            catch (Exception e)
            {
                Tracer.Error($"Error while adding SBL auth token for job {jobId}", e, this);
                return ServiceExtensions.Map(ServiceReturnResult.Error, e);
            }
        }
        /// <summary>
        /// Mirrors AddStoreAuthToken and passes both the parsed job id and the token to
        /// RemoveToken. A jobId that is not a Guid gives Error in the same way.
        /// </summary>
        public ServiceReturn RemoveStoreAuthToken(string jobId, string jobToken)
        {
            try
            {
                SblAuthTokenManager.RemoveToken(Guid.Parse(jobId), jobToken);
                return ServiceExtensions.Map(ServiceReturnResult.Success);
            }
            catch (Exception e)
            {
                Tracer.Error($"Error while removing SBL auth token for job {jobId}", e, this);
                return ServiceExtensions.Map(ServiceReturnResult.Error, e);
            }
        }
        #endregion
        #region IAgentCustomAuthService

        // A job's dedup token is handed to the dedup service (through its admin channel) before
        // the job runs and taken back after it, as the offsite server's job worker does.
        public ServiceReturn DedupServiceAddJobToken(string jobId, string authToken)
        {
            return DedupServiceJobToken(jobId, authToken, true);
        }

        public ServiceReturn DedupServiceRemoveJobToken(string jobId, string authToken)
        {
            return DedupServiceJobToken(jobId, authToken, false);
        }

        /// <summary>
        /// Builds a new admin client on every call, starts it, adds or removes the token, and stops
        /// it in finally, so the admin is stopped even when the token call throws. If Start itself
        /// throws, Stop is not reached and Error is returned.
        /// </summary>
        private ServiceReturn DedupServiceJobToken(string jobId, string authToken, bool add)
        {
            try
            {
                // The service details and the configuration provider both come from the profile
                // folder provider and are built again on each call, so this object caches nothing
                // about the admin connection.
                var dedupServiceDetails = dedupProvider.GetDedupServiceDetails(providerFactory.ProfileFolderProvider, logProvider);
                var configurationProvider = dedupProvider.CreateConfigurationProvider(providerFactory.ProfileFolderProvider, logProvider);
                var dedupServiceAdmin = dedupProvider.CreateDedupServiceAdmin(dedupServiceDetails, configurationProvider, logProvider);
                dedupServiceAdmin.Start();
                try
                {
                    if (add) dedupServiceAdmin.AddAuthToken(jobId, authToken);
                    else dedupServiceAdmin.RemoveAuthToken(jobId, authToken);
                }
                finally
                {
                    dedupServiceAdmin.Stop();
                }
                return ServiceExtensions.Map(ServiceReturnResult.Success);
            }
            catch (Exception e)
            {
                Tracer.Error($"Error while {(add ? "adding" : "removing")} dedup service auth token for job {jobId}", e, this);
                return ServiceExtensions.Map(ServiceReturnResult.Error, e);
            }
        }

        /// <summary>
        /// Passes the status for that agent straight to the maintenance provider. Failures go to
        /// Tracer and return Error.
        /// </summary>
        public ServiceReturn UpdateBackupAgentMaintenanceStatus(string backupAgentId, Lannoto.Contracts.Data.Maintenance.MaintenanceStatus maintenanceStatus)
        {
            try
            {
                maintenanceProvider.UpdateBackupAgentMaintenanceStatus(backupAgentId, maintenanceStatus);
                return ServiceExtensions.Map(ServiceReturnResult.Success);
            }
            catch (Exception e)
            {
                Tracer.Error($"Error while updating the maintenance status of backup agent {backupAgentId}", e, this);
                return ServiceExtensions.Map(ServiceReturnResult.Error, e);
            }
        }

        // The stage of the engine's maintenance routine: None (Idle) when no routine is running.
        public ServiceReturn<Lannoto.Contracts.Data.Maintenance.MaintenanceStatus> GetAgentMaintenanceRoutineStatus(string backupAgentId)
        {
            try
            {
                // When a routine exists, the status is whatever RetrieveLowestMaintenanceStatus
                // returns for its id. backupAgentId is used only in the error trace.
                var routine = maintenanceProvider.RetrieveMaintenanceRoutine();
                var status = routine == null ? Lannoto.Contracts.Data.Maintenance.MaintenanceStatus.None : maintenanceProvider.RetrieveLowestMaintenanceStatus(routine.Id);
                return ServiceExtensions.MapSuccess(status);
            }
            catch (Exception e)
            {
                Tracer.Error($"Error while reading the maintenance routine status for backup agent {backupAgentId}", e, this);
                return ServiceExtensions.Map<Lannoto.Contracts.Data.Maintenance.MaintenanceStatus>(ServiceReturnResult.Error, e);
            }
        }

        #endregion
        #region IAgentCustomAuthVolumeBitmapStore

        /// <summary>
        /// Starts an upload of one volume bitmap. It allocates a buffer of the announced size on
        /// the caller's detail object, registers it under a new session id, and returns the id. The
        /// caller then sends chunks with VolumeBitmapStoreSendData and finishes with
        /// VolumeBitmapStoreEndSaveSession, which stores the bitmap.
        /// </summary>
        public ServiceReturn<Guid> VolumeBitmapStoreStartSaveSession(VolumeSnapshotDetail volumeSnapshotDetail, int bitsSizeInBytes)
        {
            try
            {
                // Stale sessions are swept only when a new session starts, so abandoned ones stay
                // until then.
                CleanupStaleSessions();
                var id = Guid.NewGuid();
                // Allocate array to be trasmitted across and persisted on receipt
                lock (saveDictionary)
                {
                    // The size and the bitmap must agree. A bitmap with size 0 or more gets a new
                    // buffer. A bitmap with a negative size throws, and so does no bitmap with
                    // size 0 or more. No bitmap with a negative size registers a session with no
                    // buffer. Example: size 4096 with a bitmap gives 4096 zero bytes; size -1 with
                    // no bitmap is accepted; size 0 with no bitmap throws.
                    if (volumeSnapshotDetail.Bitmap != null && bitsSizeInBytes >= 0)
                    {
                        // A new zeroed array replaces any bits the caller sent, so the content
                        // comes only from the later chunks.
                        volumeSnapshotDetail.Bitmap.Bits = new byte[bitsSizeInBytes];
                    }
                    else if (volumeSnapshotDetail.Bitmap != null || bitsSizeInBytes >= 0)
                    {
                        throw new InvalidOperationException($"Unexpected arguments: Size={bitsSizeInBytes}; Bitmap is{(volumeSnapshotDetail.Bitmap != null ? " not" : string.Empty)} null"); 
                    }
                    // The caller's detail object itself is kept, and the chunks are written into
                    // its buffer.
                    var saveTransitDetails = new VolumeBitmapStoreTransmitter.SaveTransitDetails
                    {
                        VolumeSnapshotDetail = volumeSnapshotDetail,
                        LastHeartbeat = DateTime.UtcNow,
                    };
                    saveDictionary.Add(id, saveTransitDetails);
                }

                var result = ServiceExtensions.Map<Guid>(ServiceReturnResult.Success);
                result.ReturnData = id;
                return result;
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), ex);
                return ServiceExtensions.Map<Guid>(ServiceReturnResult.Error, ex);
            }
        }

        /// <summary>
        /// Starts a download. The combined bitmap between the two snapshot sets and the two volume
        /// snapshots is computed once, outside the lock, and kept under a new id. Chunks can then
        /// be read with VolumeBitmapStoreGetData until VolumeBitmapStoreEndGetSession is called.
        /// </summary>
        public ServiceReturn<VolumeBitmapStoreTransmitter.StartSessionGetResponse> VolumeBitmapStoreStartGetSession(string fromSnapshotSetId, string toSnapshotSetId, string fromVolumeSnapshotId, string toVolumeSnapshotId)
        {
            try
            {
                CleanupStaleSessions();
                // Calculate combined bitmap
                var bitmap = volumeBitmapStore.CalculateCombinedBitmap(fromSnapshotSetId, toSnapshotSetId, fromVolumeSnapshotId, toVolumeSnapshotId);
                var id = Guid.NewGuid();
                lock (getDictionary)
                {
                    getDictionary.Add(id, new VolumeBitmapStoreTransmitter.GetTransitDetails
                    {
                        VolumeBitmap = bitmap,
                        LastHeartbeat = DateTime.UtcNow,
                    });
                }
                var result = ServiceExtensions.Map<VolumeBitmapStoreTransmitter.StartSessionGetResponse>(ServiceReturnResult.Success);
                // The response carries the session id, the length of Bits for planning chunk
                // reads, and the bitmap object itself.
                result.ReturnData = new VolumeBitmapStoreTransmitter.StartSessionGetResponse
                {
                    SessionId = id,
                    BitsLength = bitmap.Bits.Length,
                    VolumeBitmap = bitmap,
                };
                return result;
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), ex);
                return ServiceExtensions.Map<VolumeBitmapStoreTransmitter.StartSessionGetResponse>(ServiceReturnResult.Error, ex);
            }
        }

        /// <summary>
        /// Copies length bytes starting at offset from the session's bitmap and refreshes the
        /// session's heartbeat. Example: a 10,000-byte bitmap read in 4,096-byte chunks uses
        /// offsets 0, 4096 and 8192 with lengths 4096, 4096 and 1808. An unknown id, a negative
        /// length, or a range past the end throws and returns Error.
        /// </summary>
        public ServiceReturn<byte[]> VolumeBitmapStoreGetData(Guid id, long offset, long length)
        {
            try
            {
                // The buffer is allocated outside the lock, so only the lookup and the copy are
                // serialized.
                var bits = new byte[length];
                lock (getDictionary)
                {
                    var getTransitDetails = getDictionary[id];
                    getTransitDetails.LastHeartbeat = DateTime.UtcNow;
                    Array.Copy(getTransitDetails.VolumeBitmap.Bits, offset, bits, 0, bits.Length);
                }
                var result = ServiceExtensions.Map<byte[]>(ServiceReturnResult.Success);
                result.ReturnData = bits;
                return result;
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), ex);
                return ServiceExtensions.Map<byte[]>(ServiceReturnResult.Error, ex);
            }
        }

        /// <summary>
        /// Copies length bytes from the start of the given chunk into the session buffer at offset,
        /// and refreshes the heartbeat. The chunk must hold at least length bytes, and offset plus
        /// length must fit the buffer announced at start. A session registered without a bitmap
        /// fails here. A failure leaves the session open, so the chunk can be sent again.
        /// </summary>
        public ServiceReturn VolumeBitmapStoreSendData(Guid id, byte[] bits, long offset, long length)
        {
            try
            {
                lock (saveDictionary)
                {
                    var transitDetails = saveDictionary[id];
                    transitDetails.LastHeartbeat = DateTime.UtcNow;
                    Array.Copy(bits, 0, transitDetails.VolumeSnapshotDetail.Bitmap.Bits, offset, length);
                }
                return ServiceExtensions.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), ex);
                return ServiceExtensions.Map(ServiceReturnResult.Error, ex);
            }
        }

        /// <summary>
        /// Removes the session, then stores the bitmap outside the lock, so a slow store does not
        /// block chunk calls for other sessions. The entry is gone before the store runs, so if
        /// storing fails the session cannot be retried and the upload must start over. An unknown
        /// id throws from the indexer and returns Error.
        /// </summary>
        public ServiceReturn VolumeBitmapStoreEndSaveSession(Guid id)
        {
            try
            {
                VolumeBitmapStoreTransmitter.SaveTransitDetails saveTransitDetails;
                // Retrieve the transmit details and remove
                lock (saveDictionary)
                {
                    saveTransitDetails = saveDictionary[id];
                    saveDictionary.Remove(id);
                }
                if (saveTransitDetails != null )
                {
                    volumeBitmapStore.StoreBitmap(saveTransitDetails.VolumeSnapshotDetail);
                }
                return ServiceExtensions.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), ex);
                return ServiceExtensions.Map(ServiceReturnResult.Error, ex);
            }
        }

        /// <summary>
        /// Dictionary.Remove returns false for an unknown id instead of throwing, so ending an
        /// unknown or already swept session still gives Success.
        /// </summary>
        public ServiceReturn VolumeBitmapStoreEndGetSession(Guid id)
        {
            try
            {
                lock (getDictionary)
                {
                    getDictionary.Remove(id);
                }
                return ServiceExtensions.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), ex);
                return ServiceExtensions.Map(ServiceReturnResult.Error, ex);
            }
        }

        /// <summary>
        /// Removes every session in both dictionaries whose last call is at least
        /// VolumeBitmapStoreConstants.TransmitterSessionStaleHours hours old, taking each
        /// dictionary's lock in turn. Matches are copied with ToList before removal, because
        /// removing from a Dictionary while enumerating it throws.
        /// </summary>
        private void CleanupStaleSessions()
        {
            lock(saveDictionary)
            {
                foreach (var stale in saveDictionary.Where(x => DateTime.UtcNow.Subtract(x.Value.LastHeartbeat).TotalHours >= VolumeBitmapStoreConstants.TransmitterSessionStaleHours).ToList())
                {
                    saveDictionary.Remove(stale.Key);
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name, null), $"Removed state entry from save dictionary with id {stale.Key}");
                }
            }
            lock(getDictionary)
            {
                foreach (var stale in getDictionary.Where(x => DateTime.UtcNow.Subtract(x.Value.LastHeartbeat).TotalHours >= VolumeBitmapStoreConstants.TransmitterSessionStaleHours).ToList())
                {
                    getDictionary.Remove(stale.Key);
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name, null), $"Removed state entry from get dictionary with id {stale.Key}");
                }
            }
        }
        #endregion

        #region IAgentCustomAuthVssHandler

        /// <summary>
        /// Each VSS handler method below passes its arguments unchanged to vssHandler and wraps the
        /// outcome: Success with the handler's data, or Error with the exception after tracing it.
        /// No checks or conversions happen at this layer.
        /// </summary>
        public ServiceReturn<bool> SnapshotRequestExists(string snapshotRequestId)
        {
            try
            {
                var result = vssHandler.SnapshotRequestExists(snapshotRequestId);
                var serviceResponse = ServiceExtensions.Map<bool>(ServiceReturnResult.Success);
                serviceResponse.ReturnData = result;
                return serviceResponse;
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), ex);
                return ServiceExtensions.Map<bool>(ServiceReturnResult.Error, ex);
            }
        }

        /// <summary>
        /// This method adds no not-found case: whatever vssHandler returns for an unknown id is
        /// passed on as Success.
        /// </summary>
        public ServiceReturn<SnapshotRequest> GetSnapshotRequest(string snapshotRequestId)
        {
            try
            {
                var result = vssHandler.GetSnapshotRequest(snapshotRequestId);
                var serviceResponse = ServiceExtensions.Map<SnapshotRequest>(ServiceReturnResult.Success);
                serviceResponse.ReturnData = result;
                return serviceResponse;
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), ex);
                return ServiceExtensions.Map<SnapshotRequest>(ServiceReturnResult.Error, ex);
            }
        }

        public ServiceReturn<List<SnapshotRequest>> GetSnapshotRequests(string hostId)
        {
            try
            {
                var result = vssHandler.GetSnapshotRequests(hostId);
                var serviceResponse = ServiceExtensions.Map<List<SnapshotRequest>>(ServiceReturnResult.Success);
                serviceResponse.ReturnData = result;
                return serviceResponse;
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), ex);
                return ServiceExtensions.Map<List<SnapshotRequest>>(ServiceReturnResult.Error, ex);
            }
        }

        /// <summary>
        /// The volumes, the newer-than time and the CBT flag are matched by vssHandler. This method
        /// only forwards them with the cluster, host and job ids.
        /// </summary>
        public ServiceReturn<SnapshotRequest> GetMatchingCrashConsistentSnapshotRequest(string clusterId, string hostId, string jobId, List<string> volumes, DateTime snapshotNewerThan, bool cbtEnabled)
        {
            try
            {
                var result = vssHandler.GetMatchingCrashConsistentSnapshotRequest(clusterId, hostId, jobId, volumes, snapshotNewerThan, cbtEnabled);
                var serviceResponse = ServiceExtensions.Map<SnapshotRequest>(ServiceReturnResult.Success);
                serviceResponse.ReturnData = result;
                return serviceResponse;
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), ex);
                return ServiceExtensions.Map<SnapshotRequest>(ServiceReturnResult.Error, ex);
            }
        }

        /// <summary>
        /// Same as the crash-consistent lookup, but with the list of VMs that must be covered added
        /// as an argument.
        /// </summary>
        public ServiceReturn<SnapshotRequest> GetMatchingAppConsistentSnapshotRequest(string clusterId, string hostId, string jobId, List<VirtualMachineBase> virtualMachines, List<string> volumes, DateTime snapshotNewerThan, bool cbtEnabled)
        {
            try
            {
                var result = vssHandler.GetMatchingAppConsistentSnapshotRequest(clusterId, hostId, jobId, virtualMachines, volumes, snapshotNewerThan, cbtEnabled);
                var serviceResponse = ServiceExtensions.Map<SnapshotRequest>(ServiceReturnResult.Success);
                serviceResponse.ReturnData = result;
                return serviceResponse;
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), ex);
                return ServiceExtensions.Map<SnapshotRequest>(ServiceReturnResult.Error, ex);
            }
        }

        public ServiceReturn<SnapshotRequest> GetPreviousSnapshotRequest(string clusterId, string hostId, string volume, DateTime latestSnapshotTime)
        {
            try
            {
                var result = vssHandler.GetPreviousSnapshotRequest(clusterId, hostId, volume, latestSnapshotTime);
                var serviceResponse = ServiceExtensions.Map<SnapshotRequest>(ServiceReturnResult.Success);
                serviceResponse.ReturnData = result;
                return serviceResponse;
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), ex);
                return ServiceExtensions.Map<SnapshotRequest>(ServiceReturnResult.Error, ex);
            }
        }

        /// <summary>
        /// No data comes back from polling: only Success, or Error with the exception.
        /// </summary>
        public ServiceReturn PollSnapshotRequest(string snapshotRequestId)
        {
            try
            {
                vssHandler.PollSnapshotRequest(snapshotRequestId);
                return ServiceExtensions.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), ex);
                return ServiceExtensions.Map(ServiceReturnResult.Error, ex);
            }
        }

        public ServiceReturn PollSnapshotRequests(List<string> snapshotRequestIds)
        {
            try
            {
                vssHandler.PollSnapshotRequests(snapshotRequestIds);
                return ServiceExtensions.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), ex);
                return ServiceExtensions.Map(ServiceReturnResult.Error, ex);
            }
        }

        public ServiceReturn DeleteSnapshotRequest(string snapshotRequestId)
        {
            try
            {
                vssHandler.DeleteSnapshotRequest(snapshotRequestId);
                return ServiceExtensions.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), ex);
                return ServiceExtensions.Map(ServiceReturnResult.Error, ex);
            }
        }

        public ServiceReturn DeleteSnapshotRequests(List<string> snapshotIdRequests)
        {
            try
            {
                vssHandler.DeleteSnapshotRequests(snapshotIdRequests);
                return ServiceExtensions.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), ex);
                return ServiceExtensions.Map(ServiceReturnResult.Error, ex);
            }
        }

        /// <summary>
        /// The two staleness thresholds, in hours and in minutes, are passed to the handler as
        /// given. This layer does not check their range.
        /// </summary>
        public ServiceReturn<List<SnapshotRequest>> GetUnusedSnapshotRequests(List<string> hostIds, int snapshotStaleHours, int snapshotStaleSnapshotNotTakenMinutes)
        {
            try
            {
                var unusedSnapshotRequests = vssHandler.GetUnusedSnapshotRequests(hostIds, snapshotStaleHours, snapshotStaleSnapshotNotTakenMinutes);
                return ServiceExtensions.MapSuccess(unusedSnapshotRequests);
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), ex);
                return ServiceExtensions.Map<List<SnapshotRequest>>(ServiceReturnResult.Error, ex);
            }
        }

        /// <summary>
        /// Interest is added for a pair of snapshot request and job, but RemoveJobInterest below
        /// removes it by job id alone.
        /// </summary>
        public ServiceReturn AddJobInterest(string snapshotRequestId, string jobId)
        {
            try
            {
                vssHandler.AddJobInterest(snapshotRequestId, jobId);
                return ServiceExtensions.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), ex);
                return ServiceExtensions.Map(ServiceReturnResult.Error, ex);
            }
        }

        public ServiceReturn RemoveJobInterest(string jobId)
        {
            try
            {
                vssHandler.RemoveJobInterest(jobId);
                return ServiceExtensions.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), ex);
                return ServiceExtensions.Map(ServiceReturnResult.Error, ex);
            }
        }

        public ServiceReturn RemoveJobInterestForHosts(List<string> hostIds)
        {
            try
            {
                vssHandler.RemoveJobInterestForHosts(hostIds);
                return ServiceExtensions.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), ex);
                return ServiceExtensions.Map(ServiceReturnResult.Error, ex);
            }
        }

        /// <summary>
        /// Staleness is given in minutes here, unlike the threshold in hours of
        /// GetUnusedSnapshotRequests.
        /// </summary>
        public ServiceReturn RemoveStaleJobInterestForHosts(List<string> hostIds, int snapshotStaleJobMinutes)
        {
            try
            {
                vssHandler.RemoveStaleJobInterestForHosts(hostIds, snapshotStaleJobMinutes);
                return ServiceExtensions.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), ex);
                return ServiceExtensions.Map(ServiceReturnResult.Error, ex);
            }
        }

        public ServiceReturn RemoveStaleJobInterestWithInvalidSnapshotReferences()
        {
            try
            {
                vssHandler.RemoveStaleJobInterestWithInvalidSnapshotReferences();
                return ServiceExtensions.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), ex);
                return ServiceExtensions.Map(ServiceReturnResult.Error, ex);
            }
        }

        /// <summary>
        /// heartbeatOlderThanMinutes is passed through unchanged; vssHandler uses it, with the host
        /// ids, to choose which volumes to remove.
        /// </summary>
        public ServiceReturn RemoveVolumesNotUsingCbtForHosts(List<string> hostIds, int heartbeatOlderThanMinutes)
        {
            try
            {
                vssHandler.RemoveVolumesNotUsingCbtForHosts(hostIds, heartbeatOlderThanMinutes);
                return ServiceExtensions.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), ex);
                return ServiceExtensions.Map(ServiceReturnResult.Error, ex);
            }
        }

        public ServiceReturn SetCbtReady(string snapshotRequestId, string snapshotId)
        {
            try
            {
                vssHandler.SetCbtReady(snapshotRequestId, snapshotId);
                return ServiceExtensions.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), ex);
                return ServiceExtensions.Map(ServiceReturnResult.Error, ex);
            }
        }

        public ServiceReturn InsertSnapshotRequest(SnapshotRequest snapshotRequest)
        {
            try
            {
                vssHandler.InsertSnapshotRequest(snapshotRequest);
                return ServiceExtensions.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), ex);
                return ServiceExtensions.Map(ServiceReturnResult.Error, ex);
            }
        }

        #endregion

        #region .     IAgentCustomAuthVssQueue

        /// <summary>
        /// Returns snapshotQueue.Queue as the reply data, keyed by string, without filtering.
        /// </summary>
        public ServiceReturn<Dictionary<string, SnapshotQueueItem>> GetSnapshotQueue()
        {
            try
            {
                var result = snapshotQueue.Queue;
                var serviceResponse = ServiceExtensions.Map<Dictionary<string, SnapshotQueueItem>>(ServiceReturnResult.Success);
                serviceResponse.ReturnData = result;
                return serviceResponse;
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), ex);
                return ServiceExtensions.Map<Dictionary<string, SnapshotQueueItem>>(ServiceReturnResult.Error, ex);
            }
        }

        /// <summary>
        /// The queue methods below forward to snapshotQueue in the same way the VSS methods forward
        /// to vssHandler, mapping exceptions to a traced Error.
        /// </summary>
        public ServiceReturn AddGroup(string groupId, List<GroupItemIdentifier> groupItemIdentifiers)
        {
            try
            {
                snapshotQueue.AddGroup(groupId, groupItemIdentifiers);
                return ServiceExtensions.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), ex);
                return ServiceExtensions.Map(ServiceReturnResult.Error, ex);
            }
        }

        public ServiceReturn<List<ClusterHostVmIdentifier>> GetGroupHostVirtualMachines(string groupId, string hostId)
        {
            try
            {
                var result = snapshotQueue.GetGroupHostVirtualMachines(groupId, hostId);
                var serviceResponse = ServiceExtensions.Map<List<ClusterHostVmIdentifier>>(ServiceReturnResult.Success);
                serviceResponse.ReturnData = result;
                return serviceResponse;
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), ex);
                return ServiceExtensions.Map<List<ClusterHostVmIdentifier>>(ServiceReturnResult.Error, ex);
            }
        }

        public ServiceReturn SetGroupHostVirtualMachinesCsvState(string groupId, List<GroupedVmDetail> groupVmDetails)
        {
            try
            {
                snapshotQueue.SetGroupHostVirtualMachinesCsvState(groupId, groupVmDetails);
                return ServiceExtensions.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), ex);
                return ServiceExtensions.Map(ServiceReturnResult.Error, ex);
            }
        }

        public ServiceReturn<SnapshotQueueItem> TakeAppConsistentSnapshot(string groupId, string jobId, string clusterId, string hostId, HostOperatingSystemType hostOsType, List<VirtualMachineBase> appConsistentVirtualMachines, List<string> volumes, bool isCsv, bool cbtEnabled)
        {
            try
            {
                var result = snapshotQueue.TakeAppConsistentSnapshot(groupId, jobId, clusterId, hostId, hostOsType, appConsistentVirtualMachines, volumes, isCsv, cbtEnabled);
                var serviceResponse = ServiceExtensions.Map<SnapshotQueueItem>(ServiceReturnResult.Success);
                serviceResponse.ReturnData = result;
                return serviceResponse;
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), ex);
                return ServiceExtensions.Map<SnapshotQueueItem>(ServiceReturnResult.Error, ex);
            }
        }

        public ServiceReturn<SnapshotQueueItem> TakeCrashConsistentSnapshot(string groupId, string jobId, string clusterId, string hostId, HostOperatingSystemType hostOsType, List<VirtualMachineBase> virtualMachines, List<string> crashConsistentVolumes, bool isCsv, bool cbtEnabled)
        {
            try
            {
                var result = snapshotQueue.TakeCrashConsistentSnapshot(groupId, jobId, clusterId, hostId, hostOsType, virtualMachines, crashConsistentVolumes, isCsv, cbtEnabled);
                var serviceResponse = ServiceExtensions.Map<SnapshotQueueItem>(ServiceReturnResult.Success);
                serviceResponse.ReturnData = result;
                return serviceResponse;
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), ex);
                return ServiceExtensions.Map<SnapshotQueueItem>(ServiceReturnResult.Error, ex);
            }
        }

        /// <summary>
        /// The out value is set to the input first, so it is assigned even if the queue call throws
        /// before setting it. When the call returns normally, the queue's value replaces it.
        /// </summary>
        public ServiceReturn<bool> CanTakeSnapshot(SnapshotQueueItem snapshotQueueItem, out SnapshotQueueItem updatedSnapshotQueueItem)
        {
            updatedSnapshotQueueItem = snapshotQueueItem;
            try
            {
                var result = snapshotQueue.CanTakeSnapshot(snapshotQueueItem, out updatedSnapshotQueueItem);
                var serviceResponse = ServiceExtensions.Map<bool>(ServiceReturnResult.Success);
                serviceResponse.ReturnData = result;
                return serviceResponse;
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), ex);
                return ServiceExtensions.Map<bool>(ServiceReturnResult.Error, ex);
            }
        }

        public ServiceReturn UpdateSnapshotTimestamp(string snapshotId)
        {
            try
            {
                snapshotQueue.UpdateSnapshotTimestamp(snapshotId);
                return ServiceExtensions.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), ex);
                return ServiceExtensions.Map(ServiceReturnResult.Error, ex);
            }
        }

        /// <summary>
        /// The snapshot details, set id, volume list and saveToRepo flag go to the queue unchanged.
        /// This method only reports whether the queue accepted them.
        /// </summary>
        public ServiceReturn SnapshotReady(SnapshotQueueItem snapshotQueueItem, string snapshotDetails, string snapshotSetId, List<VolumeDetail> volumeDetails, bool saveToRepo)
        {
            try
            {
                snapshotQueue.SnapshotReady(snapshotQueueItem, snapshotDetails, snapshotSetId, volumeDetails, saveToRepo);
                return ServiceExtensions.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), ex);
                return ServiceExtensions.Map(ServiceReturnResult.Error, ex);
            }
        }

        public ServiceReturn BackupReady(string groupId, string snapshotId, ClusterVmIdentifier clusterVmIdentifier, HostOperatingSystemType hostOsType)
        {
            try
            {
                snapshotQueue.BackupReady(groupId, snapshotId, clusterVmIdentifier, hostOsType);
                return ServiceExtensions.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name, null), ex);
                return ServiceExtensions.Map(ServiceReturnResult.Error, ex);
            }
        }

        #endregion

        #endregion
    }
}
